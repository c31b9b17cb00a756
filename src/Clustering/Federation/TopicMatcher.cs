/*
 * Matches MQTT-style topics against filters split on '/', where '+' matches one level and '#'
 * matches all remaining levels.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.Clustering.Federation
{
    public static class TopicMatcher
    {
        public static bool MatchesAny(IReadOnlyList<string> filters, string topic)
        {
            // A null filter list or an empty topic never matches.
            if (filters == null || string.IsNullOrEmpty(topic)) return false;
            for (int i = 0; i < filters.Count; i++)
            {
                if (Matches(filters[i], topic)) return true;
            }
            return false;
        }

        public static bool Matches(string filter, string topic)
        {
            if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(topic)) return false;
            // A bare "#" matches any non-empty topic.
            if (filter == "#") return true;
            if (string.Equals(filter, topic, StringComparison.Ordinal)) return true;

            var fSeg = filter.Split('/');
            var tSeg = topic.Split('/');

            // For example, "a/+/c" matches "a/b/c". "a/#" matches "a", because '#' is tested
            // before the topic runs out. "a/+" fails on "a/b/c", because the level counts differ
            // at the end.
            for (int i = 0; i < fSeg.Length; i++)
            {
                // Returns at the first '#' found, whatever segments follow it in the filter.
                if (fSeg[i] == "#") return true;      // multi-level wildcard: matches the rest
                if (i >= tSeg.Length) return false;   // topic ran out of levels
                if (fSeg[i] == "+") continue;         // single-level wildcard: matches exactly this level
                if (!string.Equals(fSeg[i], tSeg[i], StringComparison.Ordinal)) return false;
            }
            // Filter consumed everything; must also consume the whole topic.
            return fSeg.Length == tSeg.Length;
        }
    }
}
