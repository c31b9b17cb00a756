using System.Collections.Concurrent;

namespace TalroTix.Routes;

/// <summary>One network listener owned by a route.</summary>
/// <param name="Route">Route name.</param>
/// <param name="Type">Route type (MODBUS_SERVER, OPCUA_SERVER, VIDEO_OUTPUT).</param>
/// <param name="Endpoint">What it binds -- a port, or an address and port.</param>
/// <param name="State">The listener's state.</param>
/// <param name="Detail">Failure or degradation reason, when there is one.</param>
/// <param name="SinceUtc">When the current state began. <see cref="DateTime.MinValue"/> when
/// it was never recorded, such as a route that is not reporting.</param>
/// <param name="FailedAttempts">Consecutive start failures; zero once the listener is listening.</param>
public sealed record ListenerEntry(
    string Route,
    string Type,
    string Endpoint,
    ListenerState State,
    string? Detail,
    DateTime SinceUtc,
    int FailedAttempts);

/// <summary>Records network listeners in the broker's own process, for the account dashboard.</summary>
public static class RouteListeners
{
    /// <summary>Route types that bind a listening socket and so can fail or degrade.</summary>
    private static readonly HashSet<string> ListenerRouteTypes =
        new(StringComparer.OrdinalIgnoreCase) { "MODBUS_SERVER", "OPCUA_SERVER", "VIDEO_OUTPUT" };

    /// <summary>
    /// Keyed by route and endpoint, so one route can hold several listeners, one per endpoint.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Route, string Endpoint), ListenerEntry> Entries = new();

    /// <summary>Records a listener as listening. <paramref name="degradedBecause"/> makes it
    /// degraded instead: running, but not able to do its job.</summary>
    public static void RecordListening(string route, string type, string endpoint, string? degradedBecause = null)
    {
        // Overwrites any earlier row for the same route and endpoint, which resets the
        // failed-attempt count to zero and restarts the since time.
        Entries[(route, endpoint)] = new ListenerEntry(
            route, type, endpoint,
            degradedBecause is null ? ListenerState.Listening : ListenerState.Degraded,
            degradedBecause, DateTime.UtcNow, 0);
    }

    /// <summary>Records a start that threw, with its error text.</summary>
    public static void RecordFailed(string route, string type, string endpoint, string error)
    {
        // Keep counting across retries of the same failing endpoint.
        var attempts = Entries.TryGetValue((route, endpoint), out var existing) && existing.State == ListenerState.Failed
            ? existing.FailedAttempts + 1
            : 1;
        Entries[(route, endpoint)] = new ListenerEntry(
            route, type, endpoint, ListenerState.Failed, error, DateTime.UtcNow, attempts);
    }

    /// <summary>Records a route's listeners going down. Removes their rows — a port nothing
    /// owns is not shown as failed.</summary>
    public static void RecordStopped(string route)
    {
        // Keys are copied to a list first so rows can be removed while iterating. Route names
        // match by ordinal case, unlike the type set, so a route renamed only in case keeps its
        // old rows.
        foreach (var key in Entries.Keys.Where(k => string.Equals(k.Route, route, StringComparison.Ordinal))
                                        .ToList())
            Entries.TryRemove(key, out _);
    }

    /// <summary>A snapshot, in a stable order for anyone reading raw.</summary>
    public static IReadOnlyList<ListenerEntry> Snapshot() =>
        Entries.Values.OrderBy(e => e.Route, StringComparer.Ordinal)
                      .ThenBy(e => e.Endpoint, StringComparer.Ordinal)
                      .ToList();

    /// <summary>
    /// Joins <paramref name="reported"/> with the listener routes in
    /// <paramref name="definedRoutes"/> that are not reporting.
    ///
    /// A route that reports nothing is added with no endpoint: <paramref name="standbyReason"/>
    /// decides whether it is in standby — and says why — or inactive.
    /// </summary>
    public static IReadOnlyList<ListenerEntry> Inventory(
        IEnumerable<(string Name, string Type)> definedRoutes,
        Func<string, string?> standbyReason,
        IReadOnlyList<ListenerEntry>? reported = null)
    {
        // Passing a list lets callers reuse one snapshot; null reads the live entries now.
        reported ??= Snapshot();
        var rows = reported.ToList();

        foreach (var (name, type) in definedRoutes)
        {
            // The type check ignores case, and the added row stores the type upper-cased, so
            // "modbus_server" shows as MODBUS_SERVER.
            if (!ListenerRouteTypes.Contains(type))
                continue;
            // A route that already reports any endpoint is covered.
            if (rows.Any(e => string.Equals(e.Route, name, StringComparison.Ordinal)))
                continue;

            // Called only for silent listener routes; null means inactive, any other text is the
            // standby reason.
            var reason = standbyReason(name);
            rows.Add(new ListenerEntry(
                name, type.ToUpperInvariant(), string.Empty,
                reason is null ? ListenerState.Inactive : ListenerState.Standby,
                reason, DateTime.MinValue, 0));
        }

        // The same order as the snapshot, so added standby and inactive rows sit among reported
        // ones by route name; their empty endpoint sorts before any real endpoint of the same
        // route.
        return rows.OrderBy(e => e.Route, StringComparer.Ordinal)
                   .ThenBy(e => e.Endpoint, StringComparer.Ordinal)
                   .ToList();
    }

    /// <summary>The current listeners: recorded state joined with any route not reporting.
    /// When the route definitions cannot be read, only the recorded state is returned.</summary>
    public static IReadOnlyList<ListenerEntry> Current()
    {
        IEnumerable<(string Name, string Type)> defined;
        try
        {
            // A route with no type becomes an empty string, which the type set never contains, so
            // it gets no row.
            defined = RouteHandler.SnapshotRoutes().Select(r => (r.Name, r.Type ?? string.Empty)).ToList();
        }
        catch (InvalidOperationException)
        {
            // Only an InvalidOperationException falls back to reported rows alone; any other error
            // reaches the caller.
            defined = Array.Empty<(string, string)>();
        }

        return Inventory(defined, RouteHandler.StandbyReason);
    }

    /// <summary>The dashboard's per-listener row.</summary>
    public static object View(ListenerEntry e) => new
    {
        route = e.Route,
        type = e.Type,
        endpoint = e.Endpoint,
        state = e.State.ToString().ToLowerInvariant(),
        detail = e.Detail,
        since = e.SinceUtc == DateTime.MinValue ? null : e.SinceUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        failed_attempts = e.FailedAttempts
    };

    /// <summary>The whole collection for the dashboard: every listener plus the counts the
    /// outer <c>listeners</c> block shows.</summary>
    public static object Summary(IReadOnlyList<ListenerEntry> listeners) => new
    {
        listener_count = listeners.Count,
        running_count = listeners.Count(l => l.State == ListenerState.Listening),
        degraded_count = listeners.Count(l => l.State == ListenerState.Degraded),
        failed_count = listeners.Count(l => l.State == ListenerState.Failed),
        listeners = listeners.Select(View).ToList()
    };
}
