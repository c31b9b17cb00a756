using System;
using System.Collections.Generic;
using TalroTix.LOT;

namespace TalroTix.Rules
{
    /// <summary>
    /// Indexes a SNAPSHOT of <see cref="RuleProvider"/> instances by their trimmed MQTT
    /// subscription topic filter so a publish only evaluates rules whose
    /// subscription could plausibly match the incoming topic.
    /// <para>
    /// Every filter is routed to exactly one bucket, by its match constraint,
    /// and wildcard candidates are re-checked with the full segment match:
    /// </para>
    /// <list type="bullet">
    ///   <item><description><b>exact</b> (no <c>+</c>, no <c>#</c>): single-bucket
    ///     lookup by ordinal string equality.</description></item>
    ///   <item><description><b>first literal segment</b> (the filter's first
    ///     segment contains no wildcard — it can only match topics whose first
    ///     segment is exactly it): lookup single-bucket by that literal segment;
    ///     the verification re-runs the segment algorithm and its
    ///     <c>$</c>-topic rule.</description></item>
    ///   <item><description><b>catch-all</b> (the raw first segment is
    ///     <c>+</c> or <c>#</c>): a small bucket that is always re-verified.</description></item>
    /// </list>
    /// </summary>
    internal sealed class PublishPayloadTopicIndex
    {
        /// <summary>
        /// Size cap for the catch-all bucket, whose entries are re-verified on every publish; it is
        /// not enforced inside this class.
        /// </summary>
        public const int MaxCatchAllRules = 64;

        private readonly Dictionary<string, List<Entry>> _exact =
            new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Entry>> _byFirstLiteral =
            new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        private readonly List<Entry> _wildcardCatchAll = new List<Entry>();
        private readonly Dictionary<RuleProvider, int> _order =
            new Dictionary<RuleProvider, int>(ReferenceEqualityComparer.Instance);
        private int _count;

        public int Count => _count;

        /// <summary>
        /// Returns true if this filter is a catch-all filter — its raw first
        /// segment is <c>+</c> or <c>#</c>, so it goes in the always-verified bucket.
        /// This mirrors the catch-all test in <see cref="Build"/>.
        /// </summary>
        public static bool IsCatchAllFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter)) return false;
            var f = TrimQuotes(filter);
            // A wildcard-free filter is exact even if its first segment is literally '+' text, so
            // it must not be treated as catch-all.
            if (f.IndexOf('+') < 0 && f.IndexOf('#') < 0) return false;
            var first = FirstSegment(f);
            return first == "+" || first == "#";
        }

        /// <summary>
        /// Topic-filter match (quote trim, MQTT wildcards, $-topic rule),
        /// usable without constructing a rule.
        /// </summary>
        public static bool FilterMatches(string filter, string topic)
        {
            if (filter == null || topic == null) return false;
            return MatchesTrimmed(TrimQuotes(filter), topic);
        }

        /// <summary>
        /// Segment matching of an already trimmed filter against a topic.
        /// A filter whose first level is <c>#</c> or <c>+</c> never matches a
        /// <c>$</c>-topic. An exact filter takes the short path:
        /// <c>string.Equals</c>, which is what the segment algorithm computes
        /// on a wildcard-free filter.
        /// </summary>
        private static bool MatchesTrimmed(string f, string t)
        {
            // An empty filter only matches an empty topic; the segment loop below would otherwise
            // return true on an empty topic without comparing.
            if (f.Length == 0) return t.Length == 0;
            // Only a bare '#' or '+' first level blocks a $-topic; a first segment such as "+x" is
            // compared literally and may still match.
            if (t.Length > 0 && t[0] == '$' && f.Length > 0 && (f[0] == '#' || f[0] == '+'))
            {
                // '#' or '+' at the first level → no match on $-topics (MQTT §4.7.2).
                if (f.Length == 1 || f[1] == '/') return false;
            }
            if (f.IndexOf('+') < 0 && f.IndexOf('#') < 0)
            {
                return string.Equals(f, t, StringComparison.Ordinal);
            }
            var fi = 0;
            var ti = 0;
            while (fi < f.Length)
            {
                var fslash = f.IndexOf('/', fi);
                var fSegLen = fslash < 0 ? f.Length - fi : fslash - fi;
                var fSeg = f.AsSpan(fi, fSegLen);
                // '#' matches the rest of the topic, including zero levels: "a/#" matches "a",
                // because the '/' after "a" is consumed.
                if (fSeg.Length == 1 && fSeg[0] == '#') return fslash < 0;
                if (ti > t.Length) return false;
                // The topic ran out while the filter still has a non-'#' level, so e.g. "a/+"
                // never matches "a".
                if (ti == t.Length) return false;
                var tslash = t.IndexOf('/', ti);
                var tSegLen = tslash < 0 ? t.Length - ti : tslash - ti;
                var tSeg = t.AsSpan(ti, tSegLen);
                if (!(fSeg.Length == 1 && fSeg[0] == '+') && !fSeg.SequenceEqual(tSeg)) return false;
                fi = fslash < 0 ? f.Length : fslash + 1;
                ti = tslash < 0 ? t.Length : tslash + 1;
                // On the last filter segment, the topic must be used up too: "a/+" fails on
                // "a/b/c".
                if (fslash < 0) return ti == t.Length;
            }
            // Reached when the filter ends with '/', as in "a/", so the topic must also end right
            // after a '/'.
            return ti == t.Length;
        }

        public static PublishPayloadTopicIndex Build(IReadOnlyList<RuleProvider> rules)
        {
            var index = new PublishPayloadTopicIndex();
            if (rules == null || rules.Count == 0) return index;
            // Snapshot + sort by (Priority, original position). The comparer
            // is a total order (the position is unique), so the sort's
            // stability is irrelevant.
            var snapshot = new List<RuleProvider>(rules);
            // Reference keys, so rules that compare equal by value still keep their own positions;
            // a rule listed twice gets its last position.
            var position = new Dictionary<RuleProvider, int>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < rules.Count; i++) position[rules[i]] = i;
            snapshot.Sort((a, b) =>
            {
                var c = a.Priority.CompareTo(b.Priority);
                return c != 0 ? c : position[a].CompareTo(position[b]);
            });
            for (var order = 0; order < snapshot.Count; order++)
            {
                var rule = snapshot[order];
                // Count includes every rule, including null-topic ones that end up under the empty
                // exact key.
                index._count++;
                var filter = TrimQuotes(rule.Topic ?? "");
                var entry = new Entry(filter, rule, order);
                index._order[rule] = order;
                if (filter.IndexOf('+') < 0 && filter.IndexOf('#') < 0)
                {
                    Add(index._exact, filter, entry);
                    continue;
                }
                // Wildcard filter: route by the raw first segment.
                var first = FirstSegment(filter);
                // Only a catch-all first segment (or none) goes to the always-scanned bucket;
                // "sensors/+" is only checked against topics starting "sensors".
                if (first != null && first != "+" && first != "#")
                    Add(index._byFirstLiteral, first, entry);
                else
                    index._wildcardCatchAll.Add(entry);
            }
            return index;
        }

        /// <summary>
        /// Appends to <paramref name="into"/> every rule whose subscription
        /// filter matches <paramref name="topic"/>, with no duplicates: the
        /// candidate buckets are mutually exclusive by construction (a filter
        /// is exact XOR literal first segment XOR catch-all).
        /// </summary>
        public void CollectMatches(string topic, List<RuleProvider> into)
        {
            if (_count == 0) return;
            var t = topic ?? "";
            // Earlier entries in the caller's list are left alone; only the tail from here on is
            // reordered.
            var firstAdded = into.Count;

            // Exact entries need no re-check: the dictionary key equals the trimmed filter, so a
            // hit is an ordinal match.
            if (_exact.TryGetValue(t, out var exact))
                for (var i = 0; i < exact.Count; i++) into.Add(exact[i].Rule);

            // An empty topic has no first segment, so only exact and catch-all buckets can match
            // it.
            if (t.Length > 0 && _byFirstLiteral.Count > 0)
            {
                // Match keys by char span — no per-publish slash substring.
                var slash = t.IndexOf('/');
                var first = slash < 0 ? t.AsSpan() : t.AsSpan(0, slash);
                // The span lookup needs a string comparer that supports alternate span keys;
                // Ordinal does.
                var byFirst = _byFirstLiteral.GetAlternateLookup<ReadOnlySpan<char>>();
                if (byFirst.TryGetValue(first, out var literal))
                    for (var i = 0; i < literal.Count; i++)
                        if (MatchesTrimmed(literal[i].Filter, t)) into.Add(literal[i].Rule);
            }

            for (var i = 0; i < _wildcardCatchAll.Count; i++)
                if (MatchesTrimmed(_wildcardCatchAll[i].Filter, t)) into.Add(_wildcardCatchAll[i].Rule);

            // Restore priority order over the newly added matches
            // (insertion sort over the tiny candidate tail).
            for (var i = firstAdded + 1; i < into.Count; i++)
            {
                var key = into[i];
                var j = i - 1;
                while (j >= firstAdded && _order[into[j]] > _order[key])
                {
                    into[j + 1] = into[j];
                    j--;
                }
                into[j + 1] = key;
            }
        }

        private static void Add(Dictionary<string, List<Entry>> map, string key, Entry entry)
        {
            if (!map.TryGetValue(key, out var list))
            {
                list = new List<Entry>(1);
                map[key] = list;
            }
            list.Add(entry);
        }

        /// <summary>
        /// Only a matching pair of outer double quotes is removed: "\"a/b\"" becomes "a/b"; a
        /// single quote character is left as is.
        /// </summary>
        private static string TrimQuotes(string s)
        {
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return s.Substring(1, s.Length - 1 - 1);
            return s;
        }

        /// <summary>The raw first segment, up to (not including) the first <c>/</c>.</summary>
        private static string FirstSegment(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return null;
            var slash = topic.IndexOf('/');
            return slash < 0 ? topic : topic.Substring(0, slash);
        }

        /// <summary>
        /// Order is the rule's place in the sorted snapshot.
        /// </summary>
        private readonly record struct Entry(string Filter, RuleProvider Rule, int Order);
    }
}
