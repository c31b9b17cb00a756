using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalroTix.A2UI;

/// <summary>
/// Pure helpers for the surface commands (Spec 80 §7.2): pull a live value out of a
/// payload by a small JSONPath subset, and evaluate MQTT topic filters. No broker
/// dependencies - testable in isolation. Compatible with the <c>$.</c>-rooted paths the
/// catalog and surface contracts already use.
/// </summary>
public static class SurfaceValues
{
    /// <summary>
    /// Extract a value from a message payload. Returns the addressed JSON node
    /// (cloned, so the caller owns it), or <c>null</c> when the path does not resolve.
    /// A payload that is not JSON is treated as a single string scalar.
    /// </summary>
    public static JsonNode? Extract(string? payload, string? jsonPath)
    {
        // A null payload is a miss and is never parsed.
        if (payload is null)
            return null;

        // The result of Select is a deep clone, so the caller may change it without affecting the
        // parsed payload.
        return Select(ParsePayload(payload), jsonPath);
    }

    /// <summary>Parse a payload as JSON, or wrap raw text as a string scalar.</summary>
    public static JsonNode? ParsePayload(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        try
        {
            // JSON literals parse too: "42" becomes a number and "null" gives a null node, not a
            // string.
            return JsonNode.Parse(payload);
        }
        catch (JsonException)
        {
            // Any text that is not JSON, such as "on" or "12 degC", becomes a single string value
            // instead of an error.
            return JsonValue.Create(payload);
        }
        catch (ArgumentException)
        {
            // Both catch branches return the same fallback, so no input that reaches this try
            // fails because of its content.
            return JsonValue.Create(payload);
        }
    }

    /// <summary>
    /// Apply a JSONPath subset (<c>$.a.b[0].c</c>) to an already-parsed value. A blank
    /// path returns the value itself. Returns a detached clone, or <c>null</c> on a miss.
    /// </summary>
    public static JsonNode? Select(JsonNode? value, string? jsonPath)
    {
        // A blank path returns the value uncloned, unlike the resolved path below, so the caller
        // shares the node.
        if (string.IsNullOrWhiteSpace(jsonPath))
            return value;

        // A malformed path is a miss, the same as a path that does not resolve.
        if (!TryParsePath(jsonPath, out var segments))
            return null;

        JsonNode? current = value;
        foreach (string segment in segments)
        {
            if (current is JsonObject obj)
            {
                // A property lookup is case-sensitive, and a property whose value is JSON null
                // ends the walk as null.
                if (!obj.TryGetPropertyValue(segment, out current))
                    return null;
                continue;
            }

            if (current is JsonArray arr)
            {
                // NumberStyles.None rejects signs and whitespace; values beyond int range fail to
                // parse and count as a miss.
                if (!int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out int index) ||
                    index < 0 || index >= arr.Count)
                    return null;
                current = arr[index];
                continue;
            }

            // A scalar or a null cannot be indexed further, so any remaining segment is a miss.
            return null;
        }

        // The clone detaches the node from its parent, so it can be added to another JSON tree.
        return current?.DeepClone();
    }

    /// <summary>
    /// Split a JSONPath subset into segments: <c>$.a.b[0]['c']</c> -> [a, b, 0, c].
    /// Returns <c>false</c> on a malformed path.
    /// </summary>
    internal static bool TryParsePath(string jsonPath, out List<string> segments)
    {
        segments = [];
        string path = jsonPath.Trim();

        // A bare "$" gives zero segments, so Select returns a clone of the whole value.
        if (path == "$")
            return true;

        // A path without "$" is accepted as relative: "a.b" and "$.a.b" give the same segments.
        if (path.StartsWith("$.", StringComparison.Ordinal))
            path = path[2..];
        else if (path.StartsWith("$[", StringComparison.Ordinal))
            path = path[1..];

        int i = 0;
        var name = new StringBuilder();

        while (i < path.Length)
        {
            char c = path[i];

            // Consecutive dots add no empty segment because Flush skips an empty name, so "a..b"
            // gives [a, b].
            if (c == '.')
            {
                Flush(name, segments);
                i++;
                continue;
            }

            if (c == '[')
            {
                Flush(name, segments);
                // Brackets do not nest; the first ']' closes the segment.
                int close = path.IndexOf(']', i + 1);
                if (close < 0)
                    return false;

                ReadOnlySpan<char> index = path.AsSpan(i + 1, close - i - 1);
                // Digits only: "abc" must not become the segment 0.
                if (index.Length == 0)
                    return false;
                // The quoted form ['c'] from the summary fails this digit check, so such a path is
                // rejected.
                foreach (char d in index)
                    if (!char.IsAsciiDigit(d)) return false;
                segments.Add(index.ToString());
                i = close + 1;
                continue;
            }

            // A stray ']' with no opening '[' makes the whole path malformed.
            if (c == ']')
                return false;

            // Any other character, including spaces and '$', is part of a property name.
            name.Append(c);
            i++;
        }

        // Writes out the last name, e.g. "c" in "a.b.c".
        Flush(name, segments);
        return true;
    }

    /// <summary>
    /// Adds the collected name as a segment only if it is not empty, then clears the builder for
    /// the next name.
    /// </summary>
    private static void Flush(StringBuilder name, List<string> segments)
    {
        if (name.Length == 0)
            return;
        segments.Add(name.ToString());
        name.Clear();
    }

    /// <summary>True when the topic filter uses MQTT wildcards (<c>+</c> or <c>#</c>).</summary>
    public static bool IsWildcard(string topic) =>
        topic.Contains('+', StringComparison.Ordinal) || topic.Contains('#', StringComparison.Ordinal);

    /// <summary>
    /// Validate an MQTT topic filter (<c>+</c> single level, <c>#</c> trailing multi-level).
    /// </summary>
    public static bool IsValidFilter(string filter)
    {
        // An empty filter or one containing U+0000 is always invalid.
        if (string.IsNullOrEmpty(filter) || filter.Contains('\0', StringComparison.Ordinal))
            return false;

        // Empty levels are allowed, so "a//b" and "/a" are valid filters.
        string[] levels = filter.Split('/');
        for (int i = 0; i < levels.Length; i++)
        {
            string level = levels[i];
            // '#' must fill its whole level and be the last one: "a/#" passes, "a/#/b" and "a#"
            // fail.
            if (level.Contains('#', StringComparison.Ordinal) && (level != "#" || i != levels.Length - 1))
                return false;
            // '+' must fill its whole level: "a/+/b" passes, "a+/b" fails.
            if (level.Contains('+', StringComparison.Ordinal) && level != "+")
                return false;
        }

        return true;
    }

    /// <summary>
    /// MQTT topic-filter match. Supports <c>+</c> (single level) and <c>#</c> (trailing
    /// multi-level). No leading <c>/</c>, no <c>$</c> system-topic rules (Spec 80 scope).
    /// </summary>
    public static bool Matches(string filter, string topic)
    {
        // An empty topic never matches, not even "#".
        if (string.IsNullOrEmpty(topic))
            return false;

        // §4.2 / MQTT §4.7.2: topics beginning with $ (the LOT's own and standard
        // broker namespaces) are reserved - a leading wildcard does not match them,
        // so a "#" subscription cannot exfiltrate the LOT's internal control topics
        // through the A2UI surface-stream.
        if (topic[0] == '$' && filter.Length > 0 && (filter[0] == '+' || filter[0] == '#'))
            return false;

        // The filter is not validated here, so a mid-filter "#" also matches from that level on.
        string[] f = filter.Split('/');
        string[] t = topic.Split('/');

        for (int i = 0; i < f.Length; i++)
        {
            // "a/#" matches "a" too, since the loop ends at "#" before the topic runs out.
            if (f[i] == "#")
                return true; // matches any number of trailing levels (incl. zero)

            // The topic has fewer levels than the filter needs, e.g. "a/+" against "a".
            if (i >= t.Length)
                return false;

            // "+" also matches an empty level: "a/+" matches "a/".
            if (f[i] != "+" && !string.Equals(f[i], t[i], StringComparison.Ordinal))
                return false;
        }

        // With no "#", the level counts must be equal: "a/b" does not match "a/b/c".
        return f.Length == t.Length;
    }

    /// <summary>
    /// The literal (wildcard-free) leading portion of a filter - the index key for
    /// value subscriptions. <c>plant/#</c> -> <c>plant/</c>; <c>+/temp</c> -> <c>``</c>.
    /// </summary>
    public static string LiteralPrefix(string filter)
    {
        // Cuts at the first wildcard: "plant/+/temp" gives "plant/", and a filter with no wildcard
        // is its own prefix.
        int cut = filter.IndexOfAny(['+', '#']);
        return cut < 0 ? filter : filter[..cut];
    }
}
