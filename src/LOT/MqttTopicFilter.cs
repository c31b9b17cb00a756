using System;

namespace TalroTix.LOT
{
    /// <summary>
    /// MQTT topic-filter matching at publish time (1.9.9). Filters carry the MQTT
    /// wildcards: '+' matches exactly one topic level, '#' matches zero or more and must
    /// be the whole of the final level. [MQTT-4.7.2]: a filter whose first level is a
    /// wildcard never matches a $-system topic.
    /// </summary>
    internal static class MqttTopicFilter
    {
        /// <summary>Null when well-formed; otherwise a human reason for a list-request result.</summary>
        public static string? Validate(string filter)
        {
            // An empty or null filter is rejected.
            if (string.IsNullOrEmpty(filter))
                return "the topic filter is empty";
            var start = 0;
            // The loop runs one past the end so the final level is checked like the others.
            for (var i = 0; i <= filter.Length; i++)
            {
                if (i < filter.Length && filter[i] != '/')
                {
                    if (filter[i] == '\0')
                        return "the topic filter contains a NUL character";
                    continue;
                }
                // An empty level, as in "a//b" or a trailing "/", is allowed.
                var level = filter.AsSpan(start, i - start);
                if (level.IndexOf('#') >= 0)
                {
                    // "#" inside a longer level such as "a#" is rejected, as is a misplaced "+".
                    if (level.Length != 1)
                        return "'#' must occupy a whole level";
                    if (i != filter.Length)
                        return "'#' must be the last level";
                }
                if (level.IndexOf('+') >= 0 && level.Length != 1)
                    return "'+' must occupy a whole level";
                start = i + 1;
            }
            return null;
        }

        /// <summary>
        /// Expects a filter that has passed Validate; the "#" shortcut below relies on it being the
        /// last level.
        /// </summary>
        public static bool Matches(string filter, string topic)
        {
            // An empty filter or topic never matches.
            if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(topic))
                return false;
            // [MQTT-4.7.2]: wildcard first levels never match a $-system topic.
            if (topic[0] == '$' && (filter[0] == '+' || filter[0] == '#'))
                return false;

            // fs and ts are the start indices of the current filter and topic levels.
            int fs = 0, ts = 0;
            while (true)
            {
                var fe = filter.IndexOf('/', fs);
                if (fe < 0) fe = filter.Length;
                var flen = fe - fs;
                // Example: "a/#" matches "a/b/c" once the walk reaches the "#" level.
                if (flen == 1 && filter[fs] == '#')
                    return true;                        // '#' is last (validated): all deeper levels match
                var te = topic.IndexOf('/', ts);
                if (te < 0) te = topic.Length;
                var tlen = te - ts;
                // "+" accepts any single level, including an empty one.
                var wild = flen == 1 && filter[fs] == '+';
                if (!wild)
                {
                    if (flen != tlen || string.CompareOrdinal(filter, fs, topic, ts, flen) != 0)
                        return false;
                }
                var fLast = fe == filter.Length;
                var tLast = te == topic.Length;
                // Both must end together; "a/b" does not match "a/b/c".
                if (fLast)
                    return tLast;
                if (tLast)
                {
                    // Filter has another level: '/#' terminates one, else it cannot match.
                    var r = fe + 1;
                    // A trailing "/#" also matches its parent level: "a/#" matches "a".
                    return r == filter.Length - 1 && filter[r] == '#';
                }
                // Both indices skip the separator to the next level.
                fs = fe + 1;
                ts = te + 1;
            }
        }

        /// <summary>
        /// Literal leading characters of a well-formed filter, for callers that walk an
        /// ordered topic index (TOPIC DETAILS). Examples: "building/#" and
        /// "building/+/temp" give "building"; "x/+" gives "x"; a wildcard-free
        /// filter gives the whole filter. Null for an empty filter or one whose first
        /// level is a wildcard.
        /// </summary>
        public static string? LiteralPrefix(string filter)
        {
            // An empty filter has no prefix.
            if (string.IsNullOrEmpty(filter))
                return null;
            if (filter[0] == '+' || filter[0] == '#')
                return null;                            // [MQTT-4.7.2] first-level wildcard: nothing bounds the walk
            // Tracks the last "/" before the first wildcard, so the prefix never ends in a
            // separator.
            int lastSep = -1;
            for (var i = 0; i < filter.Length; i++)
            {
                var c = filter[i];
                if (c == '+' || c == '#')
                    return lastSep >= 0 ? filter.Substring(0, lastSep) : string.Empty;
                if (c == '/') lastSep = i;
            }
            // No wildcard was found, so the whole filter is its own prefix.
            return filter;                              // wildcard-free
        }

        /// <summary>True when the filter names exactly one topic (the default UNIQUE shape).</summary>
        public static bool IsExactTopic(string filter)
            => filter.AsSpan().IndexOfAny('+', '#') < 0;
    }
}
