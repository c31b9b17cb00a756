using System;
using System.Collections.Generic;

namespace TalroTix.Telemetry.FleetMetrics;

// A device whose routes flap (timeouts, connect errors, OOO/unsolicited discards) shows the same
// "polling for '...' failed" row on repeat: every error has its own endpoint-qualified, IP-bearing
// message, so the aggregator never coalesces them and one flapping device can tower over a thousand
// healthy ones in the report. This collapses each route type's Comms transients into one
// "Connection unstable" row but keeps the underlying timeout/connect/OOO breakdown in Collapsed[].
// Scoped to the route component on purpose: the whole motivation is the thing Calrorel mostly cannot
// control. Bridges, plugins and Internal stay one row per distinct message.
public static class ConnectionStability
{
    public const string Template          = "Connection unstable";
    public const string ExceptionMarker   = "connection-unstable";
    public const int    EscalateAfterIntervals = 2;

    public const string HintWarning =
        "Reads to this device keep failing and recovering (timeouts, dropped or out-of-order responses). " +
        "The broker retries and reconnects on its own. Check network quality, device load and the read timeout.";
    public const string HintError =
        "No successful read from this device for more than two report intervals. " +
        "Check that the device is powered and reachable from the broker (host, port, firewall) and that its settings match the connector.";

    /// Only these are collapsed: transient, Comms, and from the route component. Everything else survives untouched.
    public static bool IsCollapsible(ErrorReportEntry e)
        => e.Component == "route" && e.Transient && e.Category == ErrorCategory.Comms;

    /// <summary>
    /// Collapse collapsible entries per route type. Non-collapsible entries pass through unchanged and
    /// keep their order; merged rows are appended after them, in the order their route type first appeared.
    /// <paramref name="reconnects"/> is a source name → total-reconnects snapshot.
    /// </summary>
    public static List<ErrorReportEntry> Collapse(List<ErrorReportEntry> entries, IReadOnlyDictionary<string, long> reconnects, Options options)
    {
        var byRoute = new Dictionary<string, List<ErrorReportEntry>>(StringComparer.Ordinal);
        var passthrough = new List<ErrorReportEntry>(entries.Count);

        foreach (var e in entries)
        {
            if (!IsCollapsible(e)) { passthrough.Add(e); continue; }

            // A null ConnectorType is grouped under the empty key and restored to null when
            // merged.
            var route = e.ConnectorType ?? string.Empty;
            if (!byRoute.TryGetValue(route, out var group)) byRoute[route] = group = new List<ErrorReportEntry>();
            group.Add(e);
        }

        // Merged rows follow all passthrough entries, in first-seen route order.
        foreach (var (route, group) in byRoute)
            passthrough.Add(Merge(route.Length == 0 ? null : route, group, reconnects, options));

        return passthrough;
    }

    private static ErrorReportEntry Merge(string? routeType, List<ErrorReportEntry> members, IReadOnlyDictionary<string, long> reconnects, Options options)
    {
        long count = 0;
        long first = long.MaxValue;
        long last = 0;
        long omitted = 0;
        var sources = new Dictionary<string, (long Count, long LastSeen)>(StringComparer.Ordinal);
        var collapsed = new List<CollapsedError>(members.Count);

        // On equal counts the earliest member stays loudest; its exception type, frame and context
        // stand for the row.
        ErrorReportEntry loudest = members[0];
        foreach (var m in members)
        {
            count += m.Count;
            first = Math.Min(first, m.FirstSeenTicks);
            last  = Math.Max(last,  m.LastSeenTicks);
            omitted += m.SourcesOmitted;
            if (m.Count > loudest.Count) loudest = m;

            collapsed.Add(new CollapsedError(m.Fp, m.Template, m.ExceptionType, m.Count));
            foreach (var s in m.Sources ?? Array.Empty<ErrorSourceEntry>())
            {
                // Sources already tracked keep merging past the cap; only new names beyond 50 are
                // dropped, and their counts move into SourcesOmitted so totals still add up.
                if (sources.TryGetValue(s.Name, out var agg))
                    sources[s.Name] = (agg.Count + s.Count, Math.Max(agg.LastSeen, s.LastSeenTicks));
                else if (sources.Count < 50)
                    sources[s.Name] = (s.Count, s.LastSeenTicks);
                else
                    omitted += s.Count;
            }
        }

        // Collapsed keeps every member's breakdown, highest count first.
        collapsed.Sort((a, b) => b.Count.CompareTo(a.Count));

        var sourcesList = new List<ErrorSourceEntry>(sources.Count);
        long reconnectsTotal = 0;
        var anyStale = false;
        // With a 5-minute interval the threshold is 10 minutes; a source with no success for
        // longer than that turns the whole merged row into an error.
        var stale = TimeSpan.FromTicks(options.Interval.Ticks * EscalateAfterIntervals);
        foreach (var (name, agg) in sources)
        {
            sourcesList.Add(new ErrorSourceEntry(name, agg.Count, agg.LastSeen));

            // Reconnect totals come only from sources kept under the cap.
            if (reconnects.TryGetValue(name, out var r)) reconnectsTotal += r;

            var lastSuccess = SafeLastSuccess(options, name);
            // A source that has never succeeded is measured from process start, so it only
            // escalates once the broker has been up longer than the threshold.
            if ((lastSuccess is { } t ? options.NowUtc - t : options.NowUtc - options.ProcessStartedUtc) > stale) anyStale = true;
        }
        // Ties on count are broken by ordinal name so the top source and the row order are stable
        // across reports.
        sourcesList.Sort((a, b) => b.Count.CompareTo(a.Count) is var c && c != 0 ? c : string.CompareOrdinal(a.Name, b.Name));

        // Falls back to the loudest member's own Source when no member listed any sources.
        var topSource = sourcesList.Count > 0 ? sourcesList[0].Name : loudest.Source;
        // The fingerprint depends only on route type, marker and template, so the merged row keeps
        // the same identity from one report to the next.
        var fp = ErrorAggregator.Fingerprint("route", routeType, ExceptionMarker, Template);

        return new ErrorReportEntry(
            Sig: fp, Component: "route", Source: topSource, Count: count,
            FirstSeenTicks: first == long.MaxValue ? last : first, LastSeenTicks: last,
            Message: Template)
        {
            Fp = fp,
            Template = Template,
            ConnectorType = routeType,
            Category = ErrorCategory.Comms,
            Severity = anyStale ? ErrorSeverity.Error : ErrorSeverity.Warning,
            Transient = !anyStale,
            Hint = anyStale ? HintError : HintWarning,
            ExceptionType = loudest.ExceptionType,
            Frame = loudest.Frame,
            Context = loudest.Context,
            Sources = sourcesList,
            SourcesOmitted = omitted,
            Collapsed = collapsed,
            Reconnects = reconnectsTotal,
        };
    }

    private static DateTime? SafeLastSuccess(Options options, string name)
    {
        // A throwing lookup counts as "no recorded success" and falls back to the process-start
        // rule instead of failing the whole report.
        try { return options.LastSuccessUtc(name); } catch { return null; }
    }

    public sealed record Options(
        Func<string, DateTime?> LastSuccessUtc,
        TimeSpan Interval, DateTime NowUtc, DateTime ProcessStartedUtc);
}
