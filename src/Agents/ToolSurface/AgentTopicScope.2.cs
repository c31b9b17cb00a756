using TalroTix.Clustering.Federation;

namespace TalroTix.Agents.ToolSurface;

/// <summary>
/// Three relations between MQTT topics and topic filters, kept distinct on purpose.
/// </summary>
/// <remarks>
/// They answer different questions, and conflating them is how a grant bounds too
/// little or too much.
/// </remarks>
public static class AgentTopicScope
{
    /// <summary>
    /// Does a subscription on <paramref name="filter"/> deliver an actual message on
    /// <paramref name="topic"/>?
    /// </summary>
    /// <remarks>
    /// Delegates the wildcard rules to <see cref="TopicMatcher"/> and makes one rule of
    /// its own explicit: a filter beginning with a wildcard never matches an
    /// <c>$</c>-topic (MQTT 5.0 §4.7.2).
    /// </remarks>
    public static bool Matches(string filter, string topic)
    {
        // Empty on either side never matches, which also keeps the first-character checks below
        // from indexing an empty string.
        if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(topic))
        {
            return false;
        }

        // Checked before delegating so the $-topic rule holds whatever the matcher does with it.
        if (topic[0] == '$' && StartsWithWildcard(filter))
        {
            return false;
        }

        return TopicMatcher.Matches(filter, topic);
    }

    /// <summary>
    /// Does <paramref name="grant"/> cover the actual <paramref name="topic"/>?
    /// </summary>
    /// <remarks>
    /// This is <see cref="Matches"/> restricted to a concrete topic: a
    /// <paramref name="topic"/> containing a wildcard is never covered.
    /// </remarks>
    public static bool CoversTopic(string grant, string topic)
    {
        // Rejecting wildcards in the topic stops a filter like a/+ from being treated as a single
        // concrete topic.
        return !string.IsNullOrEmpty(topic)
            && topic.AsSpan().IndexOfAny('+', '#') < 0
            && Matches(grant, topic);
    }

    /// <summary>
    /// Does <paramref name="grant"/>'s scope match every topic the subscription on
    /// <paramref name="argument"/> could deliver?
    /// </summary>
    /// <remarks>
    /// A <c>+</c> at a level where the grant holds a concrete name, or an
    /// <c>#</c> beyond the grant's own <c>#</c>, delivers topics the grant never
    /// covered, so both are refused.
    /// </remarks>
    public static bool CoversFilter(string grant, string argument)
    {
        // Validating the argument first lets the loop assume '#' can only be its last level.
        if (string.IsNullOrEmpty(grant) || !IsValidFilter(argument))
        {
            return false;
        }

        // MQTT 5.0 §4.7.2: a wildcard never matches a $-topic.
        if (argument[0] == '$' && StartsWithWildcard(grant))
        {
            return false;
        }

        // Example: grant a/+/# with argument a/b/c reaches '#' at level 2 and is covered; grant
        // a/b with argument a/+ is refused at level 1.
        string[] grantLevels = grant.Split('/');
        string[] filterLevels = argument.Split('/');
        for (int i = 0; i < filterLevels.Length; i++)
        {
            // The filter is deeper than the grant with no grant '#' seen, so it reaches topics the
            // grant does not name.
            if (i >= grantLevels.Length)
            {
                return false;
            }

            string grantLevel = grantLevels[i];
            if (grantLevel == "#")
            {
                // Everything below this is in scope, whatever the filter asks for.
                return true;
            }

            string filterLevel = filterLevels[i];
            if (filterLevel == "#")
            {
                // The filter reaches further than anything the grant owns.
                return false;
            }

            if (filterLevel == "+")
            {
                // A filter '+' is covered only by a grant '+', never by a single concrete name.
                if (grantLevel != "+")
                {
                    return false;
                }
            }
            else if (grantLevel != "+" && !string.Equals(grantLevel, filterLevel, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // The filter ran out without a '#'; only a grant '#' standing on that level
        // still covers the match-parent topic.
        return grantLevels.Length == filterLevels.Length
            || (grantLevels.Length == filterLevels.Length + 1 && grantLevels[^1] == "#");
    }

    private static bool StartsWithWildcard(string filter)
    {
        // Callers have already excluded empty strings, so index 0 exists.
        char first = filter[0];
        return first == '#' || first == '+';
    }

    /// <summary>
    /// Is <paramref name="filter"/> well formed? Wildcards must occupy a whole level,
    /// and <c>#</c> is only valid on the last one.
    /// </summary>
    public static bool IsValidFilter(string filter)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return false;
        }

        // Split keeps empty levels, so a/ and /a are valid filters with an empty level.
        string[] levels = filter.Split('/');
        for (int i = 0; i < levels.Length; i++)
        {
            string level = levels[i];
            if (level == "+")
            {
                continue;
            }

            if (level == "#")
            {
                // A '#' anywhere but the last level, as in a/#/b, makes the filter invalid.
                if (i != levels.Length - 1)
                {
                    return false;
                }

                continue;
            }

            // '+' and '#' may not share a level with anything else.
            if (level.AsSpan().IndexOfAny('+', '#') >= 0)
            {
                return false;
            }
        }

        return true;
    }
}
