using TalroTix.Routes;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// The broker's route handler, as <see cref="LotRouteOwnershipDriver"/> drives it.
/// </summary>
public sealed class RouteHandlerLotHost : ILotRouteHost
{
    public IReadOnlyList<string> SingleOwnerRoutes()
        => RouteHandler.SingleOwnerRouteNames();

    public bool IsStandby(string routeName)
        => RouteHandler.IsStandby(routeName);

    public bool Deactivate(string routeName, string reason)
        => RouteHandler.DeactivateRoute(routeName, reason).Success;

    public bool Activate(string routeName)
        => RouteHandler.ActivateRoute(routeName).Success;
}

/// <summary>
/// Keeps every single-owner route's machine on the node that owns it.
///
/// The broker starts every <c>active="true"</c> route on every node, so without
/// this a single-owner route's trigger subscriptions would fire on every
/// machine at once.
///
/// When the owner changes, the new owner brings the route's triggers back up
/// and the node it left stops them.
/// </summary>
public sealed class LotRouteOwnershipDriver : IDisposable
{
    /// <summary>
    /// After a failed Activate, TickOnce leaves that route alone for five seconds; ReleaseAll
    /// ignores the wait.
    /// </summary>
    private static readonly TimeSpan RetryAfterFailedActivation = TimeSpan.FromSeconds(5);

    private readonly ILotRouteHost _host;
    private readonly Func<string, bool> _mayRun;
    private readonly Func<string, string?> _whyNot;
    private readonly Func<bool> _inCluster;
    private readonly Func<DateTime> _now;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Route names compare case-insensitively for the retry wait.
    /// </summary>
    private readonly Dictionary<string, DateTime> _retryAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;

    public LotRouteOwnershipDriver(
        ILotRouteHost host,
        Func<string, bool>? mayRun = null,
        Func<string, string?>? whyNot = null,
        Func<bool>? inCluster = null,
        TimeSpan? interval = null,
        Func<DateTime>? now = null)
    {
        _host = host;
        _mayRun = mayRun ?? (name => LotOwnershipGate.MayRun(new LotEntityKey("route", name)));
        _whyNot = whyNot ?? (name => LotOwnershipGate.WhyNot(new LotEntityKey("route", name)));
        _inCluster = inCluster ?? (() => LotOwnershipGate.InCluster());
        _interval = interval ?? TimeSpan.FromMilliseconds(500);
        _now = now ?? (() => DateTime.UtcNow);
    }

    public void Start()
    {
        // A second Start keeps the first loop rather than starting another.
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A failing tick is logged and the loop carries on, so one bad route cannot stop
            // ownership driving.
            try { TickOnce(); }
            catch (Exception ex) { Log.Warning(ex, "LoT route ownership tick failed; will try again."); }

            try { await Task.Delay(_interval, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One pass: activate the single-owner routes this node owns, stop the rest.</summary>
    public void TickOnce()
    {
        // Outside a cluster every node owns everything — there is only one
        // process, so the route's machine belongs on it.
        foreach (var name in _host.SingleOwnerRoutes())
        {
            // Owned but already running, or not owned and already on standby, leaves the route as
            // it is.
            var owned = !_inCluster() || _mayRun(name);
            var standby = _host.IsStandby(name);

            if (owned && standby)
            {
                TryActivate(name);
            }
            else if (!owned && !standby)
            {
                Deactivate(name);
            }
        }
    }

    /// <summary>
    /// Starts every single-owner route that is on standby here, at once,
    /// without waiting out an earlier failed attempt.
    /// </summary>
    public void ReleaseAll()
    {
        foreach (var name in _host.SingleOwnerRoutes())
        {
            if (!_host.IsStandby(name)) continue;

            TryActivate(name, force: true);
        }
    }

    private void TryActivate(string name, bool force = false)
    {
        var now = _now();
        if (!force && _retryAt.TryGetValue(name, out var retryAt) && now < retryAt) return;

        if (_host.Activate(name))
        {
            _retryAt.Remove(name);
            LotMetrics.Increment(ref LotMetrics.RoutesActivated);
            Log.Information("LoT route '{Route}' started on this node: it owns it now.", name);
            return;
        }

        // Failures back off per route; a success clears the wait.
        _retryAt[name] = now + RetryAfterFailedActivation;
        Log.Warning("LoT route '{Route}' could not be started here; will retry.", name);
    }

    private void Deactivate(string name)
    {
        var reason = _whyNot(name);
        if (_host.Deactivate(name, reason))
        {
            LotMetrics.Increment(ref LotMetrics.RoutesDeactivated);
            Log.Information("LoT route '{Route}' stopped on this node: {Reason}.", name, reason);
            return;
        }

        // No backoff on a failed stop: the next tick, every interval (500 ms by default), tries
        // again.
        Log.Warning("LoT route '{Route}' could not be stopped here; will retry.", name);
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most two seconds for the loop to end; a tick still running after that is
        // abandoned.
        try { _task?.Wait(TimeSpan.FromSeconds(2)); } catch { /* shutting down */ }
        _cts.Dispose();
    }
}
