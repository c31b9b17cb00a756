using TalroTix.Clustering.Federation;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// Whether a topic filter matches a topic, and whether one filter covers
/// another — the two questions a topic tool needs answered, and they have to
/// agree or a granted tool could reach topics it was never granted.
/// </summary>
public static class AgentTopicScope
{
    /// <summary>
    /// Whether a concrete <paramref name="topic"/> falls within
    /// <paramref name="filter"/>.
    /// </summary>
    public static bool Matches(string filter, string topic)
    {
        if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(topic))
            return false;

        // The broker's own ($-prefixed) topics are never matched by a filter
        // that starts with a wildcard.
        if (topic[0] == '$' && StartsWithWildcard(filter))
            return false;

        return TopicMatcher.Matches(filter, topic);
    }

    /// <summary>
    /// Whether <paramref name="grant"/> is guaranteed to match <paramref name="topic"/>,
    /// the check for where both ends are given — publishing to a concrete
    /// topic. A read tool uses <see cref="CoversFilter"/>, because there the
    /// asker, not the grant, supplies the string and a wildcard would ask for
    /// more than was named. Wildcards in the topic are treated as covering
    /// nothing.
    /// </summary>
    public static bool CoversTopic(string grant, string topic)
    {
        // A topic holding '+' or '#' is a filter rather than a topic, so it is refused before
        // matching; with the '$' rule, grant "#" never covers "$SYS/x".
        return !string.IsNullOrEmpty(topic)
               && topic.AsSpan().IndexOfAny(new[] { '+', '#' }) < 0
               && Matches(grant, topic);
    }

    /// <summary>
    /// Whether <paramref name="grant"/> is guaranteed to match every topic
    /// <paramref name="argument"/> could match. A read tool's topic comes from
    /// the model, so this is the check that keeps a broad grant from being a
    /// way to read more than the grant said.
    /// </summary>
    public static bool CoversFilter(string grant, string argument)
    {
        if (string.IsNullOrEmpty(grant) || !IsValidFilter(argument))
            return false;
        // Same '$' rule as Matches, so the two checks agree on broker topics.
        if (argument[0] == '$' && StartsWithWildcard(grant))
            return false;

        // Level-by-level walk, e.g. grant "a/+" against "a/b" matches, but against "a/+/c" it runs
        // out of grant levels and fails.
        var grantLevels = grant.Split('/');
        var argumentLevels = argument.Split('/');
        for (var i = 0; i < argumentLevels.Length; i++)
        {
            if (i >= grantLevels.Length)
                return false;
            var g = grantLevels[i];
            if (g == "#")
                return true;                    // everything below is granted
            var a = argumentLevels[i];
            if (a == "#")
                return false;                   // the argument reaches further than the grant
            if (a == "+")
            {
                // An argument '+' is covered only by a grant '+' at the same level, because a
                // literal grant level matches just one name.
                if (g != "+")
                    return false;               // a single level can match more than this grant's literal
                continue;
            }
            // Comparison is ordinal, so "Line1" and "line1" are different levels.
            if (g != "+" && !string.Equals(g, a, StringComparison.Ordinal))
                return false;
        }

        // "a/#" also matches "a" itself, so a grant one level longer that
        // ends in "#" still covers the argument.
        return grantLevels.Length == argumentLevels.Length
            || (grantLevels.Length == argumentLevels.Length + 1
                && grantLevels[^1] == "#");
    }

    private static bool StartsWithWildcard(string filter)
    {
        // Callers pass a non-empty string, so index 0 exists.
        return filter[0] is '#' or '+';
    }

    /// <summary>Whether <paramref name="filter"/> is a topic filter at all.</summary>
    public static bool IsValidFilter(string filter)
    {
        if (string.IsNullOrEmpty(filter))
            return false;
        // An empty level, as in "a//b" or a leading '/', is accepted as an ordinary literal level.
        var levels = filter.Split('/');
        for (var i = 0; i < levels.Length; i++)
        {
            var level = levels[i];
            if (level == "+")
                continue;
            // `#` only ever appears alone and last.
            if (level == "#")
            {
                if (i != levels.Length - 1)
                    return false;
                continue;
            }
            // A '+' or '#' mixed with other characters, such as "a+" or "x#", makes the filter
            // invalid.
            if (level.AsSpan().IndexOfAny(new[] { '+', '#' }) >= 0)
                return false;
        }
        return true;
    }
}
