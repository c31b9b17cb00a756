/*
 * Turns this node's LoT cluster state into Prometheus text-format metrics. Collect reads the
 * desired-state, apply-status, ownership, session and started registries, plus route handler
 * counts, into one LotMetricsInput. Append then writes that input and the static counters into a
 * caller-supplied StringBuilder. Gauges come from the input, and counters come from the static
 * fields, which are changed through Increment and read through Read, both via Interlocked. A
 * scrape calls Collect first and passes its result to Append.
 */
using System.Globalization;
using System.Text;
using TalroTix.LOT;
using TalroTix.Routes;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Cluster LoT metrics for Prometheus.
///
/// Everything is derived at scrape time from state the node already keeps - desired/applied
/// versions, ownership, leases, sessions, KEEP, ON START - plus counters this class owns.  Gauges
/// are not kept as mutable copies of that state, because a second copy could only drift from the
/// first.
/// </summary>
public static class LotMetrics
{
    // Counters for things that already happen - a gauge would be wrong here, these only grow.
    public static long RouteCallsForwarded;   // this node received a call but does not hold the route
    /// <summary>
    /// Each of these fields is written out by Append as a counter whose name ends in _total; raise
    /// them with Increment rather than by plain assignment.
    /// </summary>
    public static long RouteCallsDropped;     // no owner or no transport
    public static long RouteCallsReceived;
    public static long RouteCallsFailed;
    public static long KeepSent;
    public static long KeepApplied;
    public static long KeepIgnoredOlder;
    public static long KeepSnapshotsSent;
    public static long KeepSnapshotEntriesApplied;
    public static long StartGivenOut;
    public static long StartRuns;
    public static long RoutesActivated;
    public static long RoutesDeactivated;

    /// <summary>
    /// Pass the field itself, as in Increment(ref LotMetrics.KeepSent); Interlocked makes the add
    /// atomic, so increments from threads that race each other are not lost.
    /// </summary>
    public static void Increment(ref long counter) => Interlocked.Increment(ref counter);

    /// <summary>Collect what the node knows about itself, in one consistent read.</summary>
    public static LotMetricsInput Collect(ClusterStatus cluster)
    {
        // The status report supplies the desired and applied versions, the sync flag, the apply
        // errors and mixed mode, so those values all come from one place.
        var status = LotStatusReport.Build(LotDesiredStateRegistry.Instance, LotApplyStatus.Instance,
            cluster, null, null, null);

        // Only the entity list is used here; the desired version is taken from the status report
        // instead.
        var (_, entities) = LotDesiredStateRegistry.Instance.Capture();
        var (ownershipVersion, map) = LotOwnershipRegistry.Instance.Capture();
        // The ownership context supplies this node's identity (Self) and the lease state that are
        // reported below.
        var context = LotOwnershipContext.Current();
        // Session may be null, and the metrics input then carries a null id and zero boot ids.
        var (sessionVersion, session) = LotSessionRegistry.Instance.Capture();
        var (startedVersion, started) = LotStartedRegistry.Instance.Capture();

        // The Self != null test matters because unowned entries have a null Owner. Without it, a
        // node with no identity would count every unowned entry as owned here; with it, each owned
        // kind shows 0.
        return new LotMetricsInput(
            DesiredVersion: status.DesiredVersion,
            AppliedVersion: status.AppliedVersion,
            InSync: status.InSync,
            ApplyErrors: status.ApplyErrors.Count,
            MixedMode: status.MixedMode,
            DefinitionsByKind: WithKinds(LotKinds.Order,
                entities.GroupBy(e => e.Kind).ToDictionary(g => g.Key, g => g.Count())),
            OwnershipVersion: ownershipVersion,
            EntitiesInMap: map.Entries.Count,
            UnownedEntities: map.Entries.Count(e => e.Owner == null),
            OwnedHereByKind: WithKinds(OwnedKinds,
                map.Entries.Where(e => context.Self != null && e.Owner == context.Self)
                    .GroupBy(e => e.Key.Kind).ToDictionary(g => g.Key, g => g.Count())),
            LeaseHeld: context.LeaseHeld,
            LeaseRemainingSeconds: context.LeaseRemainingSeconds,
            ExclusiveRoutes: RouteHandler.SingleOwnerRouteNames().Count,
            RoutesInStandby: RouteHandler.StandbyRouteCount,
            SessionVersion: sessionVersion,
            SessionId: session?.Id,
            SessionBootIds: session?.BootIds.Count ?? 0,
            StartedVersion: startedVersion,
            StartedEntries: started.Count);
    }

    // Kinds of work that can be owned by a node.
    static readonly string[] OwnedKinds = { "action", "route", "route-event" };

    /// <summary>Fill zeros for kinds that are present in the list but empty.</summary>
    static Dictionary<string, int> WithKinds(IEnumerable<string> kinds, Dictionary<string, int> counted)
    {
        // Every listed kind starts at 0, so a kind with no entities still emits a series with
        // value 0 instead of disappearing from the scrape.
        var result = kinds.ToDictionary(k => k, _ => 0);
        // Counts overwrite the zeros, and a counted kind missing from the list is added as well.
        // For example, kinds {action, route, route-event} with counts {route: 3} give {action: 0,
        // route: 3, route-event: 0}.
        foreach (var kv in counted) result[kv.Key] = kv.Value;
        return result;
    }

    /// <summary>Append the LoT metrics to the Prometheus text being built in <paramref name="sb"/>.</summary>
    public static void Append(StringBuilder sb, LotMetricsInput m)
    {
        // Backslashes are escaped before quotes, because the reverse order would double the
        // backslash just added in front of each quote. For example, a"b becomes a\"b.
        static string Esc(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Invariant culture keeps '.' as the decimal point under any locale, and at most three
        // decimals are kept. For example, 12.34567 becomes "12.346" and 5 becomes "5".
        static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // Each gauge is written as a HELP line, a TYPE line and one unlabelled sample.
        void Gauge(string name, string help, double value)
        {
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(" gauge\n");
            sb.Append(name).Append(' ').Append(Num(value)).Append('\n');
        }
        // Same layout as Gauge, but with the counter type and an integer value.
        void Counter(string name, string help, long value)
        {
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(" counter\n");
            sb.Append(name).Append(' ').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        // Writes one gauge family with one sample per dictionary entry, where the key becomes the
        // label value.
        void Labelled(string name, string help, IReadOnlyDictionary<string, int> values, string label)
        {
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(" gauge\n");
            // Ordinal ordering by key keeps the series in the same order on every scrape.
            foreach (var kv in values.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(name).Append('{').Append(label).Append("=\"").Append(Esc(kv.Key)).Append("\"} ")
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        // Booleans below are written as 1 or 0 so they can be graphed and alerted on as numbers.
        Gauge("calrorel_lot_desired_version", "Version of the LoT definitions the cluster committed, as this node sees it",
            m.DesiredVersion);
        Gauge("calrorel_lot_applied_version", "Version of the LoT definitions this node has put in place",
            m.AppliedVersion);
        Gauge("calrorel_lot_in_sync", "1 if this node has applied exactly what the cluster committed",
            m.InSync ? 1 : 0);
        Gauge("calrorel_lot_apply_errors", "Definitions this node could not apply", m.ApplyErrors);
        Gauge("calrorel_lot_mixed_mode",
            "1 while LoT changes are refused because a live member does not support replicated LoT",
            m.MixedMode ? 1 : 0);

        Labelled("calrorel_lot_definitions", "Committed LoT definitions by kind", m.DefinitionsByKind, "kind");

        Gauge("calrorel_lot_ownership_version",
            "Version of the committed ownership map (it changes when work moves between nodes)",
            m.OwnershipVersion);
        Gauge("calrorel_lot_ownership_entities",
            "Entities in the ownership map: timers, ON START actions, exclusive routes and scheduled route events",
            m.EntitiesInMap);
        Gauge("calrorel_lot_unowned_entities", "Entities in the ownership map with no owner (they run nowhere)",
            m.UnownedEntities);
        Labelled("calrorel_lot_owned_entities", "Entities this node owns, by kind", m.OwnedHereByKind, "kind");

        Gauge("calrorel_lot_lease_held",
            "1 if this node holds the quorum lease (it can reach a majority), which its owned work needs",
            m.LeaseHeld ? 1 : 0);
        Gauge("calrorel_lot_lease_remaining_seconds",
            "Seconds the quorum lease lasts if this node reaches no more peers", m.LeaseRemainingSeconds);

        Gauge("calrorel_lot_exclusive_routes",
            "Defined routes that only one node may run (devices, serial ports, edge nodes, file storage)",
            m.ExclusiveRoutes);
        Gauge("calrorel_lot_routes_standby",
            "Exclusive routes this node holds without running them, because another node owns them",
            m.RoutesInStandby);

        Gauge("calrorel_lot_session_version", "Version of the committed cluster session",
            m.SessionVersion);
        Gauge("calrorel_lot_session_members", "Process lives (boot ids) that belong to the cluster session",
            m.SessionBootIds);
        // The info series is written only when there is a session id, and its value is always 1.
        if (!string.IsNullOrEmpty(m.SessionId))
        {
            sb.Append("# HELP calrorel_lot_session_info The current cluster session; its id changes when the whole cluster starts over\n");
            sb.Append("# TYPE calrorel_lot_session_info gauge\n");
            // Only the first eight characters of the id go into the label. For example, a
            // 36-character id yields its first 8 characters, while an id of 8 characters or fewer
            // is used whole.
            sb.Append("calrorel_lot_session_info{session=\"")
              .Append(Esc(m.SessionId.Length > 8 ? m.SessionId[..8] : m.SessionId))
              .Append("\"} 1\n");
        }

        Gauge("calrorel_lot_started_version", "Version of the record of ON START actions given out",
            m.StartedVersion);
        Gauge("calrorel_lot_started_actions", "ON START actions recorded for the current definitions",
            m.StartedEntries);

        // Counters are read through Read so that a 64-bit value is never seen half-written while
        // another thread increments it.
        Counter("calrorel_lot_route_calls_forwarded_total",
            "TRIGGER or STORE IN calls this node sent to the owner of a route", Read(ref RouteCallsForwarded));
        Counter("calrorel_lot_route_calls_received_total",
            "Route calls other nodes sent to this node", Read(ref RouteCallsReceived));
        Counter("calrorel_lot_route_calls_dropped_total",
            "Route calls dropped: no owner yet, no transport, or the route moved before the call arrived",
            Read(ref RouteCallsDropped));
        Counter("calrorel_lot_route_calls_failed_total",
            "Route calls that arrived here and failed to run", Read(ref RouteCallsFailed));
        Counter("calrorel_lot_keep_sent_total",
            "KEEP values this node sent to its peers", Read(ref KeepSent));
        Counter("calrorel_lot_keep_applied_total",
            "KEEP values from peers this node stored", Read(ref KeepApplied));
        Counter("calrorel_lot_keep_ignored_older_total",
            "KEEP values from peers ignored because this node held a newer one", Read(ref KeepIgnoredOlder));
        Counter("calrorel_lot_keep_snapshots_sent_total",
            "KEEP snapshots this node sent to a peer that asked, or whose queue overflowed",
            Read(ref KeepSnapshotsSent));
        Counter("calrorel_lot_keep_snapshot_entries_applied_total",
            "KEEP values from peer snapshots this node stored (values it had missed)",
            Read(ref KeepSnapshotEntriesApplied));
        Counter("calrorel_lot_start_given_out_total",
            "ON START actions the leader gave to a node to run", Read(ref StartGivenOut));
        Counter("calrorel_lot_start_runs_total",
            "ON START actions this node ran", Read(ref StartRuns));
        Counter("calrorel_lot_routes_activated_total",
            "Exclusive routes this node started because it became their owner", Read(ref RoutesActivated));
        Counter("calrorel_lot_routes_deactivated_total",
            "Exclusive routes this node stopped because it stopped being their owner or lost the lease",
            Read(ref RoutesDeactivated));
    }

    /// <summary>
    /// Interlocked.Read gives an atomic 64-bit read, which matters on platforms where a plain long
    /// read is not atomic.
    /// </summary>
    static long Read(ref long counter) => Interlocked.Read(ref counter);
}
