using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes
{
    /// <summary>
    /// A process-wide registry of each route instance's listening socket.
    ///
    /// A server route (Modbus, OPC UA, video output) is only an endpoint while it is actually serving. Its
    /// configured parameters do NOT say so: a route can be defined while its listening socket failed to bind.
    /// The registry makes that visible: this is listening, this is failing, this is a standby.
    ///
    /// The registry is deliberately metadata-only: route name, type, endpoint, state and a detail text.
    /// </summary>
    public static class RouteListeners
    {
        /// <summary>Record that a route instance is now listening on an endpoint.</summary>
        public static void RecordListening(string route, string type, string endpoint, string? degradedBecause = null)
        {
            // Keyed by route and endpoint, so one route may hold several sockets and a new report
            // replaces the old state and resets the failure count.
            Entries[(route, endpoint)] = new ListenerEntry(route, type, endpoint,
                degradedBecause is null ? ListenerState.Listening : ListenerState.Degraded, degradedBecause,
                DateTime.UtcNow, FailedAttempts: 0);
        }

        /// <summary>Record that binding failed. Kept (Failed), so a dead listener is a visible fact
        /// rather than a disappearance.</summary>
        public static void RecordFailed(string route, string type, string endpoint, string error)
        {
            // The attempt count grows only across consecutive failures; a prior Listening or
            // Degraded entry, or none, restarts it at 1, so two failed binds in a row give 2.
            var previous = Entries.TryGetValue((route, endpoint), out var p) && p.State == ListenerState.Failed
                ? p.FailedAttempts + 1 : 1;
            Entries[(route, endpoint)] = new ListenerEntry(route, type, endpoint, ListenerState.Failed, error,
                DateTime.UtcNow, previous);
        }

        /// <summary>A route was stopped: nothing listens for it any more.</summary>
        public static void RecordStopped(string route)
        {
            // The matching keys are copied to a list first so removal does not run against the
            // live key enumeration; every endpoint of the route is removed.
            foreach (var key in Entries.Keys.Where(k => string.Equals(k.Route, route, StringComparison.Ordinal)).ToList())
            {
                Entries.TryRemove(key, out _);
            }
        }

        public static IReadOnlyList<ListenerEntry> Snapshot()
        {
            return Entries.Values
                .OrderBy(e => e.Route, StringComparer.Ordinal)
                .ThenBy(e => e.Endpoint, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The inventory: every actual listening socket, PLUS a synthesized row for every defined
        /// listener-capable route that no listener has been reported for yet.
        ///
        /// A standby is reported as StandbyAwaitingProductionCore (with its own reason) when a reason is given,
        /// and as Failed otherwise, rather than as an invisible silence.
        /// </summary>
        public static IReadOnlyList<ListenerEntry> Inventory(
            IEnumerable<(string Name, string Type)> definedRoutes,
            Func<string, string?> standbyReason,
            IReadOnlyList<ListenerEntry>? reported = null)
        {
            // Callers may pass their own rows so a single snapshot backs both the inventory and
            // its summary.
            reported ??= Snapshot();
            var rows = reported.ToList();
            foreach (var (name, type) in definedRoutes)
            {
                // A defined route is synthesized only when its type must own a socket and no row
                // of any endpoint already names it; route names match ordinally, types ignore
                // case.
                if (!ListenerRouteTypes.Contains(type) || rows.Any(e => string.Equals(e.Route, name, StringComparison.Ordinal)))
                {
                    continue;
                }
                var reason = standbyReason(name);
                // Synthesized rows carry an empty endpoint and DateTime.MinValue, which View
                // renders as a null sinceUtc, and an upper-cased type to match reported rows.
                rows.Add(new ListenerEntry(name, type.ToUpperInvariant(), string.Empty,
                    reason is null ? ListenerState.Failed : ListenerState.StandbyAwaitingProductionCore, reason,
                    DateTime.MinValue, 0));
            }
            // Same ordinal ordering as Snapshot, so synthesized rows sort in among reported ones.
            return rows
                .OrderBy(e => e.Route, StringComparer.Ordinal)
                .ThenBy(e => e.Endpoint, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The route types that are OBLIGED to own a listening socket.</summary>
        private static readonly HashSet<string> ListenerRouteTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "MODBUS_SERVER", "OPCUA_SERVER", "VIDEO_OUTPUT",
        };

        /// <summary>Inventory of the running broker: registry rows + synthesized rows for defined routes with no
        /// listening socket yet. Evaluated at call time.</summary>
        public static IReadOnlyList<ListenerEntry> Current()
        {
            IEnumerable<(string, string)> defined;
            try
            {
                // The route list may be unavailable; the inventory then falls back to reported
                // listeners only instead of failing the call.
                defined = RouteHandler.SnapshotRoutes().Select(r => (r.Name, r.Type ?? string.Empty)).ToList();
            }
            catch (InvalidOperationException)
            {
                defined = Array.Empty<(string, string)>();
            }
            return Inventory(defined, RouteHandler.StandbyReason);
        }

        /// <summary>
        /// Exposes metadata only, with state lower-cased and the time in UTC as
        /// "2024-05-01T12:00:00Z" style text.
        /// </summary>
        public static object View(ListenerEntry e)
        {
            return new
            {
                route = e.Route,
                type = e.Type,
                endpoint = e.Endpoint,
                state = e.State.ToString().ToLowerInvariant(),
                detail = e.Detail,
                sinceUtc = e.SinceUtc == DateTime.MinValue ? null : e.SinceUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                failedAttempts = e.FailedAttempts,
            };
        }

        /// <summary>
        /// Standby rows count toward total but have no counter of their own, so total can exceed
        /// the sum of the three counts.
        /// </summary>
        public static object Summary(IReadOnlyList<ListenerEntry> listeners)
        {
            return new
            {
                total = listeners.Count,
                listening = listeners.Count(l => l.State == ListenerState.Listening),
                degraded = listeners.Count(l => l.State == ListenerState.Degraded),
                failed = listeners.Count(l => l.State == ListenerState.Failed),
                listeners = listeners.Select<ListenerEntry, object>(View).ToList(),
            };
        }

        private static readonly ConcurrentDictionary<(string Route, string Endpoint), ListenerEntry> Entries = new();
    }
}
