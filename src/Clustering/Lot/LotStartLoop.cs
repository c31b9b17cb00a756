using Serilog;

namespace TalroTix.Clustering.Lot;

using TalroTix.Commands;

/// <summary>
/// Records a claim for each start-up method of the session against its owner node's boot id, and runs the claimed methods that name this node.
/// </summary>
/// <remarks>
/// The leader only records a claim once the owner node's boot id is known; every node runs a committed claim that names its own boot id
/// and the current session (<see cref="LotStartedRegistry"/>).
/// </remarks>
public sealed class LotStartLoop : IDisposable
{
    private readonly Func<bool> _isLeader;
    private readonly Func<bool> _ready;
    private readonly Func<IReadOnlyList<LotStartAction>> _actions;
    /// <summary>
    /// A null owner means the method has no node yet; its claim is deferred.
    /// </summary>
    private readonly Func<string, string?> _ownerOf; // method name -> node
    private readonly Func<string, string?> _bootOf;  // node -> boot id
    private readonly string _selfBoot;
    private readonly LotSessionRegistry _sessions;
    private readonly LotStartedRegistry _started;

    // (claim, cancellationToken) -> (applied, error-if-not)
    private readonly Func<LotStartedEntry, CancellationToken, Task<(bool Applied, string? Error)>> _claim;
    private readonly Action<string> _run; // method name
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Runs already started on this node are remembered in memory only, so the set empties when the
    /// instance does.
    /// </summary>
    private readonly HashSet<(string Name, string SessionId, string Sha256)> _ran = [];
    private Task? _task;

    public LotStartLoop(
        Func<bool> isLeader,
        Func<bool> ready,
        Func<IReadOnlyList<LotStartAction>> actions,
        Func<string, string?> ownerOf,
        Func<string, string?> bootOf,
        string selfBoot,
        LotSessionRegistry sessions,
        LotStartedRegistry started,
        Func<LotStartedEntry, CancellationToken, Task<(bool, string?)>> claim,
        Action<string> run,
        TimeSpan? interval = null)
    {
        _isLeader = isLeader;
        _ready = ready;
        _actions = actions;
        _ownerOf = ownerOf;
        _bootOf = bootOf;
        _selfBoot = selfBoot;
        _sessions = sessions;
        _started = started;
        _claim = claim;
        _run = run;
        _interval = interval ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>The claim going through the cluster metadata log.</summary>
    public static Func<LotStartedEntry, CancellationToken, Task<(bool, string?)>> ClaimThrough(IClusterControlPlane plane) =>
        async (LotStartedEntry claim, CancellationToken ct) =>
        {
            try
            {
                var command = LotStartedCommand.Wrap(claim);
                var result = await plane.ReplicateMetadataAsync(command, ct).ConfigureAwait(false);
                // Any result other than an explicit refusal counts as recorded.
                return result is CommandResult { Success: false } refused ? (false, refused.Message) : (true, (string?)string.Empty);
            }
            catch (Exception ex)
            {
                return (false, (string?)ex.Message);
            }
        };

    public void Start()
    {
        // A second Start while the loop exists is a no-op.
        _task ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                TickOnce();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LoT start-up tick failed; will try again.");
            }

            try
            {
                await Task.Delay(_interval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One pass: give out claims (the leader) and run the claimed methods that name this node (every node).</summary>
    public void TickOnce()
    {
        var session = _sessions.Session;
        // Nothing is claimed or run until a session exists, on leader and followers alike.
        if (session is null || !_ready())
        {
            return;
        }

        var actions = _actions();
        if (_isLeader())
        {
            // Only the leader writes claims; every node, the leader included, runs its own below.
            GiveOut(session, actions);
        }

        RunMine(session, actions);
    }

    private void GiveOut(LotSession session, IReadOnlyList<LotStartAction> actions)
    {
        foreach (var action in actions)
        {
            // Already claimed for this session and source: the ledger, not memory, decides, so a
            // new leader skips it too.
            if (_started.IsClaimed(action.Name, session.Id, action.Sha256))
            {
                continue;
            }

            var node = _ownerOf(action.Name);
            var boot = node is null ? null : _bootOf(node);
            // The claim is pinned to the owner's current boot id, so a node that restarts with a
            // new boot id will not run it.
            if (node is null || string.IsNullOrEmpty(boot))
            {
                // No owner yet, or its boot id is not known yet: wait.
                continue;
            }

            // The claim waits for the log, so a slow commit holds up the rest of this pass.
            var (applied, error) = _claim(new LotStartedEntry(action.Name, session.Id, action.Sha256, node, boot), CancellationToken.None).GetAwaiter().GetResult();
            if (!applied)
            {
                Log.Debug("LoT start-up '{Action}' was not recorded ({Error}); it will be tried again.", action.Name, error);
                // Not recorded: the method stays unclaimed and the next tick tries it again.
                continue;
            }

            LotMetrics.Increment(ref LotMetrics.StartGivenOut);
        }
    }

    private void RunMine(LotSession session, IReadOnlyList<LotStartAction> actions)
    {
        var (_, claims) = _started.Capture();
        foreach (var entry in claims)
        {
            // Matching on boot id, not node name, means only this process instance runs claims
            // made for it.
            if (entry.RunnerBoot != _selfBoot || entry.SessionId != session.Id)
            {
                continue;
            }

            // Runs only when this node still has the method with the same source hash, so a stale
            // claim does not run different code.
            if (!actions.Any(a => a.Name == entry.Name && a.Sha256 == entry.Sha256))
            {
                continue;
            }

            // Once per (method, session, source) on this node.
            if (!_ran.Add((entry.Name, entry.SessionId, entry.Sha256)))
            {
                continue;
            }

            Log.Information("LoT start-up '{Action}' runs on this node: session {Session}.", entry.Name, entry.SessionId);
            LotMetrics.Increment(ref LotMetrics.StartRuns);
            // Runs synchronously inside the tick; a long method delays later claims and the next
            // tick.
            _run(entry.Name);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            _task?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Stopping.
        }

        _cts.Dispose();
    }
}
