using Serilog;

namespace TalroTix.Clustering.Lot;

using TalroTix.Commands;

/// <summary>
/// Puts the session in front of the cluster: on the leader, once it is ready, computes the next session from the live boot ids and,
/// only when it differs from the one in the registry, proposes it through the cluster metadata log. A proposal that is not applied
/// is computed over again on the next tick.
/// </summary>
/// <remarks>
/// <see cref="TickOnce"/> is the tick, so a test proves convergence without a clock.
/// </remarks>
public sealed class LotSessionLoop : IDisposable
{
    private readonly Func<bool> _isLeader;
    private readonly Func<bool> _ready;
    private readonly Func<IReadOnlyList<LotLiveBoot>> _live;
    private readonly LotSessionRegistry _registry;

    // (baseVersion, session, cancellationToken) -> (applied, error-if-not)
    private readonly Func<long, LotSession, CancellationToken, Task<(bool Applied, string? Error)>> _propose;
    private readonly Func<string> _newId;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;

    public LotSessionLoop(
        Func<bool> isLeader,
        Func<bool> ready,
        Func<IReadOnlyList<LotLiveBoot>> live,
        LotSessionRegistry registry,
        Func<long, LotSession, CancellationToken, Task<(bool, string?)>> propose,
        Func<string>? newId = null,
        TimeSpan? interval = null)
    {
        _isLeader = isLeader;
        _ready = ready;
        _live = live;
        _registry = registry;
        _propose = propose;
        // Each call yields a fresh 32-character hex id with no dashes, so a recomputed session
        // never reuses an earlier id.
        _newId = newId ?? (() => Guid.NewGuid().ToString("N"));
        _interval = interval ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>The proposal, going through the cluster metadata log.</summary>
    public static Func<long, LotSession, CancellationToken, Task<(bool, string?)>> ProposeThrough(IClusterControlPlane plane) =>
        async (long baseVersion, LotSession session, CancellationToken ct) =>
        {
            try
            {
                var command = LotSessionCommand.Wrap(baseVersion, session);
                var result = await plane.ReplicateMetadataAsync(command, ct).ConfigureAwait(false);
                // Any result other than an explicit refusal counts as applied, including a null
                // result or one of another type.
                return result is CommandResult { Success: false } refused ? (false, refused.Message) : (true, (string?)string.Empty);
            }
            catch (Exception ex)
            {
                // Errors become a refusal instead of escaping, so the tick logs them and
                // recomputes the session on the next pass.
                return (false, (string?)ex.Message);
            }
        };

    public void Start()
    {
        // A second Start while the loop exists is a no-op; only one loop task runs per instance.
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // A failing tick is logged and the loop keeps its interval instead of ending the
                // task.
                TickOnce();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LoT session tick failed; will try again.");
            }

            try
            {
                await Task.Delay(_interval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait is the normal stop path, so it leaves the loop
                // silently.
                break;
            }
        }
    }

    /// <summary>One pass: on the leader, when ready, propose a session that differs from what the registry already holds.</summary>
    public void TickOnce()
    {
        if (!_isLeader() || !_ready())
        {
            return;
        }

        // Version and session are captured together, so the proposal names the exact base it was
        // computed from.
        var (version, current) = _registry.Capture();
        var proposed = LotSessionRule.Next(current, _live(), _newId);
        // A null result means no session can be formed yet; an equal one would only bump the
        // version for no change.
        if (proposed is null || proposed.SameAs(current))
        {
            return;
        }

        // The tick blocks on the proposal, so ticks never overlap and a slow log delays the next
        // tick.
        var (applied, error) = _propose(version, proposed, CancellationToken.None).GetAwaiter().GetResult();
        if (!applied)
        {
            // The next tick computes the session again from the registry's current base.
            Log.Information("LoT session proposal against v{Version} was not applied ({Error}); it will be computed again.", version, error);
            return;
        }

        // The logged version is base plus one, assuming an applied proposal advances the registry
        // by exactly one.
        Log.Information("LoT session {Session} ({Boots} boot ids) proposed, v{Version}.", proposed.Id, proposed.BootIds.Count, version + 1);
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            // Waits at most two seconds; a tick stuck in a proposal is abandoned rather than
            // awaited.
            _task?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Stopping, not cleaning up.
        }

        _cts.Dispose();
    }
}
