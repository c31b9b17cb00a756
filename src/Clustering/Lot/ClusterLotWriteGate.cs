using System.Diagnostics;
using TalroTix.Commands;
using TalroTix.LOT;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Makes an LoT write go through the cluster, and waits for it to be
/// committed before it is reported as done.
///
/// This wraps the write, commits its diff, and reports a change the cluster
/// did not commit with <see cref="CommandResult"/>.Success false, so a write
/// the caller was refused for is not reported as applied.  It is the
/// cluster's half of what it means for a definition set to be shared.
/// </summary>
/// <param name="forwardToLeader">
/// Called when this node is not the leader.  Optional: without it a follower
/// runs the command locally.  A node that has been told which cluster is to
/// own it passes <see cref="LotForwardingClient.Forward"/> here.
/// </param>
/// <param name="onNotCommitted">
/// Called after a change could not be committed, or its outcome is unknown,
/// so the node reconciles at once instead of waiting for its next timer.
/// Without it the next reconcile still brings the node back.
/// </param>
/// <param name="versionOfRequest">
/// The committed version of the batch of a write, or null if no commit of it
/// has been applied.  Used to learn whether a write that was reported as
/// failed was in fact committed, and whether a retried write was already
/// applied.
/// </param>
/// <param name="unknownOutcomeWait">
/// How long to keep looking for the commit of a write after the node has
/// stopped leading, before reporting that it is not known whether it was
/// applied.
/// </param>
public sealed class ClusterLotWriteGate : ILotWriteGate
{
    private readonly Func<CommandSpec, string, string, CommandResult>? _forward;
    private readonly Action? _onNotCommitted;
    private readonly Func<bool> _isLeader;
    private readonly Func<(bool Ok, string Reason)> _canCommit;
    private readonly Func<LotCapture> _capture;
    private readonly ILotBatchCommitter _committer;
    private readonly Func<long> _committedVersion;
    private readonly Func<Guid, long?> _versionOfRequest;
    private readonly TimeSpan _commitTimeout;
    private readonly TimeSpan _unknownOutcomeWait;
    private readonly object _writeLock;

    public ClusterLotWriteGate(
        Func<bool> isLeader,
        Func<(bool Ok, string Reason)> canCommit,
        Func<LotCapture> capture,
        ILotBatchCommitter committer,
        Func<long>? committedVersion = null,
        TimeSpan? commitTimeout = null,
        object? writeLock = null,
        Func<CommandSpec, string, string, CommandResult>? forwardToLeader = null,
        Action? onNotCommitted = null,
        Func<Guid, long?>? versionOfRequest = null,
        TimeSpan? unknownOutcomeWait = null)
    {
        // Defaults to the shared registry, so a retried request or a deposed leader's commit is
        // recognized by the same record every write on this node consults.
        _versionOfRequest = versionOfRequest
            ?? LotDesiredStateRegistry.Instance.VersionOfRequest;
        _forward = forwardToLeader;
        _onNotCommitted = onNotCommitted;
        // Every gate that shares this lock is serialized with the others; a separate lock object
        // would let two writes capture and commit over each other.
        _writeLock = writeLock ?? LotWriteLock.Gate;
        _committedVersion = committedVersion ?? (() => LotDesiredStateRegistry.Instance.Version);
        _isLeader = isLeader;
        _canCommit = canCommit;
        _capture = capture;
        _committer = committer;
        // The commit wait runs while the write lock is held, so this bounds how long the next
        // command can queue behind a stalled commit.
        _commitTimeout = commitTimeout ?? TimeSpan.FromSeconds(15);
        _unknownOutcomeWait = unknownOutcomeWait ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Whether the cluster, as a whole, is able to commit a change.  For the
    /// change to work a majority must be reachable — one member is not
    /// separately important, because requiring it would leave the LoT frozen
    /// whenever any member is down.
    /// </summary>
    public static (bool Ok, string Reason) QuorumCheck(ClusterStatus status)
    {
        // A null member list counts as nobody alive, so any positive quorum size refuses the
        // change.
        var alive = status.Members?.Count(m => m.Status == ClusterMemberStatus.Alive) ?? 0;
        // A quorum size of zero or less never refuses: with 3 of 5 needed and 2 alive this reports
        // "only 2 of 3", but with a size of 0 it passes whatever is reachable.
        return status.QuorumSize > 0 && alive < status.QuorumSize
            ? (false, $"only {alive} of {status.QuorumSize} members needed for a majority are reachable")
            : (true, string.Empty);
    }

    /// <summary>
    /// Every reachable member must report support for the raft path.  A member
    /// that predates it — an older version, or one that only just joined and
    /// has announced nothing yet — has no log to commit the change to, so the
    /// cluster refuses to run a change at all until it has been upgraded.  An
    /// unreachable member is already covered by <see cref="QuorumCheck"/> and
    /// is not a blocker here.
    /// </summary>
    public static (bool Ok, string Reason) ProtocolCheck(ClusterStatus status)
    {
        // Only a member reported as Unreachable is skipped; any other status still has to announce
        // protocol 1 or higher.
        var old = (status.Members ?? Array.Empty<ClusterMemberInfo>())
            .Where(m => !m.IsSelf
                     && m.Status != ClusterMemberStatus.Unreachable
                     && (m.LotProtocol is null || m.LotProtocol < 1))
            .Select(m => m.Name)
            .ToList();
        return old.Count > 0
            ? (false, string.Join(", ", old) + " " + (old.Count == 1 ? "has" : "have")
                                               + " not announced support for replicated LoT yet: an older version, or only just joined")
            : (true, string.Empty);
    }

    /// <summary>
    /// Both checks, quorum first so a cluster that cannot commit anything says
    /// so rather than listing which members predate the change.
    /// </summary>
    public static (bool Ok, string Reason) CanCommit(ClusterStatus status)
    {
        var quorum = QuorumCheck(status);
        return quorum.Ok ? ProtocolCheck(status) : quorum;
    }

    public CommandResult Execute(CommandSpec spec, string argument, string user, Func<CommandResult> run)
    {
        IDisposable? requestScope = null;
        try
        {
            // The scope is handed out by reference so it is disposed here however ExecuteCore
            // returns, including by an exception after forwarding.
            return ExecuteCore(spec, argument, user, run, ref requestScope);
        }
        finally
        {
            requestScope?.Dispose();
        }
    }

    /// <param name="requestScope">
    /// Set when forwarding found this node to be the leader now: the write
    /// then runs here under the forwarded request, so that a commit of it is
    /// recognized as that request.
    /// </param>
    private CommandResult ExecuteCore(CommandSpec spec, string argument, string user, Func<CommandResult> run, ref IDisposable? requestScope)
    {
        if (!_isLeader())
        {
            // Without a forwarder a follower applies the write locally and nothing is committed
            // for it.
            if (_forward is null)
                return run();

            // Check at the node the write was made on first.  The leader
            // checks again while it holds the write lock — its quorum in
            // particular may well have changed by the time it applies
            // anything — so this only saves a round trip, but a change that
            // cannot commit should not cost one.
            var preflight = _canCommit();
            if (!preflight.Ok)
                return Refused("Refused: the cluster cannot commit this change (" + preflight.Reason + ").");

            var forwarded = _forward(spec, argument, user);
            // Any answer other than NowTheLeaderResult, success or failure, is the leader's
            // verdict and is passed back unchanged.
            if (forwarded is not LotForwardingClient.NowTheLeaderResult nowLeader)
                return forwarded;

            // A forwarded write returns the leader's own answer.  If this node
            // has become the leader meanwhile, it runs the write itself under
            // the request the forward carried.
            requestScope = LotRequestContext.Enter(nowLeader.RequestId);
        }

        // One write at a time: this capture → run → commit is tied to this
        // node still being the leader, and a change the leader has already
        // reported committed must not be undone by a second change made
        // before it reached the log.  The lock is per process; the version
        // check after it catches a change committed elsewhere.
        lock (_writeLock)
        {
            // Checked again here, with the lock held, so a write is refused
            // rather than committed when a majority cannot be reached.
            var commitCheck = _canCommit();
            if (!commitCheck.Ok)
                return Refused("Refused: the cluster cannot commit this change (" + commitCheck.Reason + ").");

            // A write whose batch the cluster has already applied on this
            // node is being retried — by a client that timed out, by a loader
            // — and must not run a second time.
            var requestId = LotRequestContext.Current;
            // Only a write that carries a request id can be recognized as a retry; a write without
            // one always runs.
            if (requestId is { } applied
                && _versionOfRequest(applied) is { } appliedAt)
            {
                Log.Information("LoT command '{Command}' was already applied at version {Version}; not running it again.",
                    spec.CommandName, appliedAt);
                return new CommandResult { Success = true, Message = $"The change was already applied by the cluster (version {appliedAt})." };
            }

            // Read before the command runs, so the check below can tell whether anything else was
            // committed in the meantime.
            var versionBefore = _committedVersion();
            LotCapture? before = null;
            LotCapture? after = null;

            // The capture has to share the command's lock: something else run
            // while the command runs could otherwise change an entity between
            // the two captures, and the diff would then commit that change too.
            var result = LotWriteSerializer.Run(() =>
            {
                before = _capture();
                var applied = run();
                // After is captured only on success, and a failed run returns before the diff, so
                // after is never null when the diff is taken.
                if (applied.Success)
                    after = _capture();
                return applied;
            });
            if (!result.Success)
                return result;

            var diff = LotSnapshot.Diff(before!.Snapshot, after!.Snapshot);
            // A command that changed nothing is reported as it ran, with no commit and no version
            // check.
            if (diff.IsEmpty)
                return result;

            // With nothing committed yet, the diff against the leader's prior state would miss
            // every entity that already existed, so the whole set is committed instead.
            if (_committedVersion() == 0)
            {
                // The very first commit to this cluster: every running entity
                // on this leader is committed as it stands.
                diff = LotSnapshot.Diff(LotSnapshot.Empty, after!.Snapshot);
                Log.Information("LoT: first commit to this cluster; committing the leader's whole definition set ({Count} entities).", diff.Upserts.Count);
                WarnWithoutSource(after!);
            }

            // Named before the commit: a write that is committed while this
            // node has been deposed is recognized by that name later.
            requestId = LotRequestContext.Current;
            // Without a forwarded or retried request a fresh id is made, so even a local write can
            // be found later by ResolveUnknownOutcome.
            var batchId = requestId ?? Guid.NewGuid();
            // The base version lets the committer reject the batch if the cluster has moved past
            // the state it was diffed from.
            diff = diff.WithRequestId(batchId).WithBaseVersion(versionBefore);

            // Anything else committed while the command was running makes the
            // captured diff stale, so it is not committed.
            if (_committedVersion() != versionBefore)
                return NotCommittedAndReconcile(result,
                    $"the cluster's definitions changed from v{versionBefore} to v{_committedVersion()} while the command was running");

            // A batch beyond the limits is not committed at all.
            if (!LotBatchLimits.TryCheck(diff.Upserts.Select(e => (e.Name, e.Source)), out var shapeError))
                return NotCommittedAndReconcile(result, shapeError!);

            // Bounded, and within the lock: the next command waits in line
            // behind exactly the latency it is owed.
            using var deadline = new CancellationTokenSource(_commitTimeout);
            // Blocks on the commit inside the lock so no second write can be diffed against state
            // this batch is still changing.
            var outcome = _committer.CommitAsync(diff, deadline.Token).GetAwaiter().GetResult();
            if (!outcome.Success)
                return outcome.Certain
                    ? NotCommittedAndReconcile(result, outcome.Error!)
                    : ResolveUnknownOutcome(result, batchId, spec.CommandName, outcome.Error!);

            Log.Information("LoT write '{Command}' by {User} committed to the cluster as v{Version} ({Upserts} changed, {Deletes} removed).",
                spec.CommandName, user, outcome.Version, diff.Upserts.Count, diff.Deletes.Count);
            return result;
        }
    }

    private static void WarnWithoutSource(LotCapture capture)
    {
        if (capture.WithoutSource.Count > 0)
            Log.Warning("LoT: {Count} running entities have no source text and are not part of the cluster's definitions: {Names}",
                capture.WithoutSource.Count,
                string.Join(", ", capture.WithoutSource.Select(k => k.Kind + "/" + k.Name)));
    }

    /// <summary>
    /// Called on the node that is the leader: if the cluster has no committed
    /// state at all, what this node's running configuration holds becomes it,
    /// and every other node joins by the versions that record names.
    /// </summary>
    public bool SeedIfNothingCommitted()
    {
        // Cheap check without the lock; it is repeated once the lock is held.
        if (!_isLeader())
            return false;
        lock (_writeLock)
        {
            // Rechecked with the write lock held, like any command: the
            // snapshot below becomes the cluster's, so it must not be one this
            // node no longer holds.
            if (!_isLeader() || _committedVersion() != 0)
                return false;

            // A cluster that cannot commit the batch is not seeded.
            if (!_canCommit().Ok)
                return false;

            // Captured under the serializer's lock so no running command changes an entity while
            // the snapshot is taken.
            var captured = LotWriteSerializer.Run(_capture);
            var diff = LotSnapshot.Diff(LotSnapshot.Empty, captured.Snapshot).WithBaseVersion(0);
            // A leader with no definitions leaves the cluster unseeded, so a later leader that has
            // some can still seed it.
            if (diff.IsEmpty)
                return false;

            WarnWithoutSource(captured);
            if (!LotBatchLimits.TryCheck(diff.Upserts.Select(e => (e.Name, e.Source)), out var shapeError))
            {
                Log.Warning("LoT: this leader's definitions are too large to seed the cluster with: {Error}", shapeError);
                return false;
            }

            using var deadline = new CancellationTokenSource(_commitTimeout);
            var outcome = _committer.CommitAsync(diff, deadline.Token).GetAwaiter().GetResult();
            if (!outcome.Success)
            {
                Log.Warning("LoT: could not seed the cluster with this leader's definitions: {Error}", outcome.Error);
                return false;
            }

            Log.Information("LoT: nothing was committed, so this leader's {Count} definition(s) are now the "
                            + "cluster's (v{Version}). Other nodes bring theirs to match and keep a copy of what they remove in lot-backup/.",
                diff.Upserts.Count, outcome.Version);
            return true;
        }
    }

    /// <summary>
    /// The committing step reported a failure in a way that can also mean the
    /// batch was committed: this node's leadership ended between the write
    /// request and its commit.  The version applied under this write's request
    /// decides which it was; if none appears within the wait, the outcome is
    /// reported as unknown.
    /// </summary>
    private CommandResult ResolveUnknownOutcome(CommandResult applied, Guid requestId, string commandName, string error)
    {
        var watch = Stopwatch.StartNew();
        // Polls the applied-version record, since the batch can be applied by the new leader after
        // this node stopped leading.
        while (watch.Elapsed < _unknownOutcomeWait)
        {
            if (_versionOfRequest(requestId) is { } committed)
            {
                Log.Information("LoT write '{Command}' was committed by the cluster as v{Version} after the leadership changed ({Error}).",
                    commandName, committed, error);
                return applied;
            }
            // 25 ms between looks: with the default 5 s wait that is at most about 200 lookups.
            Thread.Sleep(25);
        }

        // A failure to ask for a reconcile must not replace the result; the timed reconcile still
        // runs later.
        try { _onNotCommitted?.Invoke(); }
        catch (Exception ex) { Log.Debug(ex, "LoT: could not request a reconcile after a change of unknown outcome"); }

        Log.Warning("LoT write '{Command}': not known whether the cluster committed it ({Error}).", commandName, error);

        // Not "ran on this node; the cluster did not commit it": that claim
        // may be wrong, since the write can still turn out to be committed.
        return new CommandResult
        {
            Success = false,
            Message = "The cluster's leadership changed while it was committing this change, so it is not known whether it was applied (" + error + "). It is applied on every node or on none: list the entities to see which, and send the command again if it is missing.",
            EntityType = applied.EntityType,
            EntityName = applied.EntityName
        };
    }

    private CommandResult NotCommittedAndReconcile(CommandResult applied, string error)
    {
        var result = NotCommitted(applied, error);
        // Same as in ResolveUnknownOutcome: a throwing callback is logged, and the not-committed
        // result is still returned.
        try { _onNotCommitted?.Invoke(); }
        catch (Exception ex) { Log.Debug(ex, "LoT: could not request a reconcile after an uncommitted change"); }
        return result;
    }

    private static CommandResult Refused(string message) => new()
    {
        Success = false,
        Message = message
    };

    private static CommandResult NotCommitted(CommandResult applied, string error)
    {
        Log.Warning("LoT change applied on this node but not committed to the cluster: {Error}", error);

        // Reported as failed, but still naming the entity the command was
        // about, and saying that this node holds the change only until its
        // next reconcile removes it.
        return new CommandResult
        {
            Success = false,
            Message = "The change ran on this node but could not be committed to the cluster (" + error + "). This node holds it locally until its next reconcile removes it; it is not part of the cluster's definitions.",
            EntityType = applied.EntityType,
            EntityName = applied.EntityName
        };
    }
}
