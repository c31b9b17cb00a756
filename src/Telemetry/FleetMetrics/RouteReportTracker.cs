using System;
using System.Collections.Generic;
using TalroTix.Routes.Base;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// One of the ten routes carried with their interval deltas and health
    /// state. Processed and Errors are per-interval.
    /// </summary>
    public readonly record struct RouteReportEntry(
        string Name,
        string Type,
        RouteHealthStatus Health,
        long Processed,
        long Errors,
        DateTime? LastErrorUtc);

    /// <summary>
    /// A route as seen by one sample: its identity, state and the two
    /// cumulative counters the report differences against its baseline.
    /// </summary>
    public readonly record struct RouteObservation(
        string Name,
        string Type,
        RouteHealthStatus Health,
        long Processed,
        long Errors,
        DateTime? LastErrorUtc);

    /// <summary>
    /// What <see cref="RouteReportTracker.Take"/> hands back: the shortlist to
    /// put on the wire and the observations to apply once it is on its way.
    /// </summary>
    public sealed class RouteTake
    {
        public RouteTake(
            List<RouteReportEntry> entries,
            Dictionary<string, (long Processed, long Errors)> observed)
        {
            Entries = entries;
            Observed = observed;
        }

        public List<RouteReportEntry> Entries { get; }

        internal Dictionary<string, (long Processed, long Errors)> Observed { get; }

        /// <summary>
        /// This is a shared instance. Callers must not mutate its list or dictionary.
        /// </summary>
        public static readonly RouteTake Empty = new(
            new List<RouteReportEntry>(),
            new Dictionary<string, (long, long)>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Per-cycle deltas for the reported routes, trimmed to ten.
    ///
    /// Baseline per route, seen to now: a first sighting counts from zero and a
    /// counter that went backwards (route removed and re-added) restarts from
    /// the current value rather than reporting negative.
    /// </summary>
    public sealed class RouteReportTracker
    {
        /// <summary>
        /// The most routes a single take carries.
        /// </summary>
        public const int MaxReported = 10;

        private readonly object _gate = new();
        private Dictionary<string, (long Processed, long Errors)> _baseline =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Takes the interval without consuming it: nothing in the tracker
        /// moves until <see cref="Commit"/>. The baseline comes from the last
        /// committed take, so a failed publish re-deltas the same interval
        /// instead of losing it.
        /// </summary>
        public RouteTake Take(IEnumerable<RouteObservation> routes)
        {
            var observed = new Dictionary<string, (long, long)>(StringComparer.Ordinal);
            var entries = new List<RouteReportEntry>();

            lock (_gate)
            {
                // The routes sequence is enumerated under the lock, so it must not call back into
                // this tracker.
                foreach (var r in routes)
                {
                    // Observed holds every route seen, not just the ten kept. Committing it lets
                    // routes outside the shortlist advance their baseline too.
                    observed[r.Name] = (r.Processed, r.Errors);
                    // A name with no baseline yields the default (0, 0), so a first sighting
                    // reports its full cumulative count.
                    _baseline.TryGetValue(r.Name, out var prev);
                    entries.Add(new RouteReportEntry(
                        r.Name, r.Type, r.Health,
                        Delta(r.Processed, prev.Processed),
                        Delta(r.Errors, prev.Errors),
                        r.LastErrorUtc));
                }
            }

            // Most errors first, then health descending, then name —
            // a total order, so the shortlist is deterministic.
            entries.Sort((a, b) =>
            {
                int byErrors = b.Errors.CompareTo(a.Errors);
                if (byErrors != 0) return byErrors;

                // Health is compared by its underlying integer value, largest first.
                int byHealth = ((int)b.Health).CompareTo((int)a.Health);
                return byHealth != 0 ? byHealth : string.CompareOrdinal(a.Name, b.Name);
            });

            // Trimming happens after the sort, so the ten kept are the top ten by the order above.
            if (entries.Count > MaxReported)
                entries.RemoveRange(MaxReported, entries.Count - MaxReported);

            return new RouteTake(entries, observed);
        }

        /// <summary>
        /// Advances the baseline to the take that was actually serialized, so
        /// the next Take sees exactly what went out.
        /// </summary>
        public void Commit(RouteTake take)
        {
            lock (_gate)
                _baseline = take.Observed;
        }

        /// <summary>
        /// A counter below its baseline is read as a restart, and the whole current value is the
        /// delta. For example, a baseline of 500 and a current value of 30 gives 30, not -470.
        /// </summary>
        private static long Delta(long current, long baseline) =>
            current < baseline ? current : current - baseline;
    }
}
