/*
 * Sends a LoT write command from a node that is not the leader to the leader through a sender, and
 * blocks until there is an answer. It retries up to eight times within one shared deadline,
 * follows the leader named in a retryable reply, and stops early if this node becomes the leader.
 * A handled reply's result is returned, with a warning added when this node has not applied the
 * committed version in time. Otherwise the outcome is reported as either not applied or unknown.
 * Leader lookup, sending, waiting, sleeping and the clock all come in as delegates.
 */
using TalroTix.Commands;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Makes a LoT write happen from a node that is not the leader by forwarding it to the leader.
/// </summary>
public sealed class LotForwardingClient
{
    /// <summary>
    /// Returned when this node became leader before any answer came back.
    /// </summary>
    public sealed class NowTheLeaderResult : CommandResult
    {
        public NowTheLeaderResult(Guid requestId)
        {
            RequestId = requestId;
            Success = false;
            Message = "this node became the leader while the change was being forwarded";
        }

        public Guid RequestId { get; }
    }

    /// <summary>
    /// Attempts that find no leader name also count toward this cap.
    /// </summary>
    private const int MaxAttempts = 8;

    private readonly Func<string?> _leaderName;
    private readonly Func<ILotWriteSender?> _sender;
    private readonly Func<long, TimeSpan, bool> _waitApplied;
    private readonly TimeSpan _applyTimeout;
    private readonly TimeSpan _retryWindow;
    private readonly TimeSpan _retryDelay;
    private readonly Action<TimeSpan> _sleep;
    private readonly Func<DateTime> _now;
    private readonly Func<bool>? _isLeader;

    public LotForwardingClient(
        Func<string?> leaderName,
        Func<ILotWriteSender?> sender,
        Func<long, TimeSpan, bool>? waitForApplied = null,
        TimeSpan? applyTimeout = null,
        TimeSpan? retryWindow = null,
        TimeSpan? retryDelay = null,
        Action<TimeSpan>? sleep = null,
        Func<DateTime>? now = null,
        Func<bool>? isLeader = null)
    {
        _isLeader = isLeader;

        _leaderName = leaderName;
        _sender = sender;
        // By default it waits on the shared apply status until the given version is applied or the
        // timeout passes.
        _waitApplied = waitForApplied ?? LotApplyStatus.Instance.WaitForApplied;
        _applyTimeout = applyTimeout ?? TimeSpan.FromSeconds(10);
        _retryWindow = retryWindow ?? TimeSpan.FromSeconds(45);
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(1);
        _sleep = sleep ?? Thread.Sleep;
        _now = now ?? (() => DateTime.UtcNow);
    }

    public CommandResult Forward(CommandSpec spec, string? argument, string? user)
    {
        var request = new LotWriteRequestDto { Command = spec.CommandName, Argument = argument, User = user };
        // Carry the originating request id so a retry reaching another node refers to the same change.
        var requestId = LotRequestContext.Current ?? Guid.NewGuid();

        // One deadline for the whole forward, not one per attempt.
        var deadline = _now() + _retryWindow;

        var uncertain = false;
        string? suggestedLeader = null;
        LotWriteReply? last = null;

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // If this node has become the leader, stop forwarding and let the caller act locally.
            if (_isLeader?.Invoke() == true)
                return new NowTheLeaderResult(requestId);

            // A leader named in the previous reply is used once and then cleared, so the attempt
            // after it asks the leader lookup again.
            var target = suggestedLeader ?? _leaderName();
            suggestedLeader = null;
            if (string.IsNullOrEmpty(target))
            {
                // With the default 1 s delay, eight attempts sleep about 8 s in total, so the 45 s
                // window ends the loop only when sends themselves are slow.
                if (_now() >= deadline)
                    break;

                _sleep(_retryDelay);
                continue;
            }

            var sender = _sender();
            // A missing sender is final and is not retried.
            if (sender is null)
                return Failed("LoT changes made on a follower are sent to the leader over cluster replication, which is not running on this node. The change was not applied.");

            var reply = sender.ForwardAsync(target, request, CancellationToken.None, requestId).GetAwaiter().GetResult();
            if (reply.Handled)
                return Completed(reply);

            last = reply;
            // Once any reply is uncertain, the outcome stays unknown even if later replies are
            // plain failures.
            uncertain |= reply.Uncertain;

            if (!reply.Retryable || _now() >= deadline)
                break;

            // A reply that names no leader leaves this null, so the next attempt falls back to the
            // leader lookup.
            suggestedLeader = reply.Leader;
            _sleep(_retryDelay);
        }

        // No reply arrived, because every attempt found no leader name.
        if (last is null)
        {
            return uncertain
                ? Unknown("the leader changed and nobody answered")
                : Failed("There is no cluster leader right now, so the change was not applied. Try again in a moment.");
        }

        return uncertain ? Unknown(last.Error!) : Failed("The change was not applied: " + last.Error);
    }

    private CommandResult Completed(LotWriteReply reply)
    {
        var result = reply.Result;
        if (result is null)
            return Failed("The leader answered without a result.");

        // The warning is added only when the change succeeded with a positive version; the result
        // is returned either way.
        if (result.Success && reply.Version > 0 && !_waitApplied(reply.Version, _applyTimeout))
            (result.Warnings ??= new List<string>()).Add(
                $"The change is committed to the cluster (version {reply.Version}), but this node has not applied it yet; it will within moments.");

        return result;
    }

    /// <summary>
    /// Builds a failure message from the reason by adding that the outcome is unknown.
    /// </summary>
    private static CommandResult Unknown(string reason)
        => Failed(reason + ", so it is not known whether the change was applied. Check with -listEntities before trying again.");

    private static CommandResult Failed(string message)
        => new() { Success = false, Message = message };
}
