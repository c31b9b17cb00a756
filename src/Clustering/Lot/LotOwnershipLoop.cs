using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Computes the ownership map while this node is the quorum leader, and proposes the change
/// through it. The map is a function of membership and desired state: when the leader changes,
/// the old leader stops (it is no longer leader) and the new one infers the map afresh, from the
/// same inputs.
///
/// Which members count as live is decided by <see cref="LotLiveNodeTracker"/>, seeded from the
/// healthy members and from the owners and candidates in the current map, then fed every tick.
/// The proposal carries the version it was computed against, so a map computed against a version
/// that has since moved on is not applied and is simply computed again on a later tick.
/// </summary>
public sealed class LotOwnershipLoop : IDisposable
{
    /// <summary>Settle time handed to the live node tracker.</summary>
    public static readonly TimeSpan DefaultSettle = TimeSpan.FromSeconds(5);
    /// <summary>Grace time handed to the live node tracker: the quorum lease plus two seconds.</summary>
    public static readonly TimeSpan DefaultGrace =
        ClusterQuorumLease.DefaultDuration + TimeSpan.FromSeconds(2);

    private readonly Func<bool> _isLeader;
    private readonly Func<bool> _ready;
    private readonly Func<IReadOnlyList<(string Name, bool Healthy)>> _members;
    private readonly Func<IReadOnlyList<LotOwnedEntity>> _entities;
    private readonly LotOwnershipRegistry _registry;
    private readonly ILotOwnershipProposer _proposer;
    private readonly Func<DateTime> _now;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private readonly LotLiveNodeTracker _tracker;
    private Task? _task;

    public LotOwnershipLoop(
        Func<bool> isLeader,
        Func<bool> ready,
        Func<IReadOnlyList<(string Name, bool Healthy)>> members,
        Func<IReadOnlyList<LotOwnedEntity>> entities,
        LotOwnershipRegistry registry,
        ILotOwnershipProposer proposer,
        TimeSpan? settle = null,
        TimeSpan? grace = null,
        TimeSpan? interval = null,
        Func<DateTime>? now = null)
    {
        _isLeader = isLeader;
        _ready = ready;
        _members = members;
        _entities = entities;
        _registry = registry;
        _proposer = proposer;
        _tracker = new LotLiveNodeTracker(settle ?? DefaultSettle, grace ?? DefaultGrace);
        _interval = interval ?? TimeSpan.FromSeconds(1);
        _now = now ?? (() => DateTime.UtcNow);
    }

    public void Start()
    {
        // Calling Start twice does not start a second loop.
        if (_task != null) return;
        _task = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A failed tick is logged and does not end the loop; the next tick runs after the
            // usual interval.
            try { TickOnce(); }
            catch (Exception e) { Log.Warning(e, "LoT ownership tick failed; will try again."); }
            try { await Task.Delay(_interval, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void TickOnce()
    {
        // Losing leadership drops the seed, so a later term as leader seeds the tracker afresh
        // from the members and the map as they then stand.
        if (!_isLeader()) { _tracker.Unseed(); return; }
        // Nothing is proposed until this node reports itself ready.
        if (!_ready()) return;

        var now = _now();
        var members = _members();
        // Version and map come from one reading, so the proposal's base version is the one this
        // map was computed against.
        var (version, current) = _registry.Capture();

        // Owners and candidates in the current map count towards the seed, so the leader does not
        // start out treating nodes that still hold entities as absent.
        if (!_tracker.Seeded)
            _tracker.Seed(
                members.Where(m => m.Healthy).Select(m => m.Name),
                current.Entries.SelectMany(e => new[] { e.Owner, e.Candidate }).Where(n => n != null)
                       .Select(n => n!),
                now);
        _tracker.Observe(members, now);

        var next = LotOwnershipAssigner.Assign(current, _entities(), _tracker.Eligible);
        // An unchanged map is never proposed, so a steady cluster sends no command each tick.
        if (next.SameAs(current)) return;

        // The proposal is awaited synchronously; a tick that blocks here holds off the next tick
        // until it returns.
        var (ok, error) = _proposer.ProposeAsync(version, next, CancellationToken.None)
                                   .GetAwaiter().GetResult();
        if (!ok)
            Log.Information(
                "LoT ownership proposal against v{Version} was not applied ({Error}); it will be computed again.",
                version, error);
        else
            Log.Information(
                "LoT ownership: {Entities} entities, map v{Version} proposed.",
                next.Entries.Count, version + 1);
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most five seconds for the loop to stop; an exception from the wait is dropped
        // so disposal always finishes.
        try { _task?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _cts.Dispose();
    }
}
