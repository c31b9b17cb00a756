using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using Serilog;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Runs a forwarded write on the leader. The follower forwards the *raw command text* and its
/// user, and this runs it through the same command path the local console and REST API use —
/// so the leader's gate, its audit line, and its validation all apply, exactly as if the user
/// had typed it here.
/// </summary>
public sealed class LotWriteExecutor : ILotWriteExecutor
{
    private readonly System.Func<bool> _isLeader;
    private readonly System.Func<string?> _leaderName;
    private readonly System.Func<string, CommandSpec?> _findSpec;
    private readonly System.Func<CommandSpec, string, string, CommandResult> _run;
    private readonly System.Func<long> _committedVersion;
    private readonly System.Func<System.Guid, long?> _versionOfRequest;

    public LotWriteExecutor(
        System.Func<bool> isLeader,
        System.Func<string?> leaderName,
        System.Func<string, CommandSpec?> findSpec,
        System.Func<CommandSpec, string, string, CommandResult> run,
        System.Func<long> committedVersion,
        System.Func<System.Guid, long?>? versionOfRequest = null)
    {
        // Without a lookup every request counts as new, so retries are recognised only by the
        // forwarder's own served cache.
        _versionOfRequest = versionOfRequest ?? (_ => null);
        _isLeader = isLeader;
        _leaderName = leaderName;
        _findSpec = findSpec;
        _run = run;
        _committedVersion = committedVersion;
    }

    public Task<LotWriteReply> ExecuteAsync(string originNode, LotWriteRequestDto request, CancellationToken cancellationToken)
    {
        // Leadership can move between the follower's choice and arrival; the reply names the
        // current leader and is retryable so the origin can re-route.
        if (!_isLeader())
        {
            return Task.FromResult(LotWriteReply.NotHandled(
                "this node is not the leader", _leaderName(), retryable: true));
        }

        // A null command becomes empty text, which finds no spec and is refused below instead of
        // throwing.
        var spec = _findSpec(request.Command ?? string.Empty);
        if (spec is null || !LotWriteGate.IsLotDefinitionWrite(spec.CommandName))
        {
            // Refusing is the point: forwarding must not be a way to run arbitrary commands on
            // the leader. Only the catalogue of LoT-definition writes is reachable this way.
            return Task.FromResult(LotWriteReply.NotHandled(
                $"'{request.Command}' is not a LoT definition command and cannot be forwarded"));
        }

        // The primitive under every retry decision: a request already applied once must not be
        // applied again, however many times it arrives.
        var requestId = request.RequestId;
        // Checked before running, so a retry that arrives after the first run committed gets the
        // stored version and never runs the command again.
        if (requestId is { } id && _versionOfRequest(id) is { } appliedAt)
        {
            Log.Information(
                "LoT command '{Command}' from {Origin} was already applied at version {Version}; not running it again.",
                spec.CommandName, originNode, appliedAt);
            return Task.FromResult(new LotWriteReply
            {
                Handled = true,
                Version = appliedAt,
                Result = new CommandResult
                {
                    Success = true,
                    Message = $"The change was already applied by the cluster (version {appliedAt})."
                }
            });
        }

        // The command path is synchronous, so it runs on the thread pool to keep the transport's
        // receive loop free while it blocks.
        return Task.Run<LotWriteReply>(() =>
        {
            Log.Information("Running LoT command '{Command}' forwarded by {Origin} for {User}.",
                spec.CommandName, originNode, request.User);
            // The message id travels with the command so the bump it produces carries this
            // request's identity, and the origin's retry of the same request is recognised
            // instead of applying the command twice.
            IDisposable? entered = request.RequestId is { } rid ? LotRequestContext.Enter(rid) : null;
            try
            {
                // Null argument or user become empty text, so the command path never sees null
                // from a forwarded request.
                var result = _run(spec, request.Argument ?? string.Empty, request.User ?? string.Empty);
                return new LotWriteReply
                {
                    Handled = true,
                    Result = result,
                    // A write that stored nothing reports the version it read, which the origin
                    // reads as "already in sync" rather than a failure.
                    Version = _committedVersion(),
                };
            }
            finally
            {
                // Disposed in finally so a throwing command does not leave this request id
                // attached to the next write on the thread.
                entered?.Dispose();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Resolves a leader dispatch name (<c>AddThing</c>) rather than a console keyword
    /// (<c>CREATETHING</c>) — a follower never types console syntax, it asks the API for a
    /// dispatch name. Delegates to the dispatcher's own catalogue so the two cannot drift apart.
    /// </summary>
    public static CommandSpec? FindByLogicalName(string name)
    {
        // Case-insensitive, so a follower's "addthing" resolves the same spec as "AddThing".
        return LotCommandDispatcher.GetCommandSpecs().Values
            .FirstOrDefault(s => string.Equals(s.CommandName, name, System.StringComparison.OrdinalIgnoreCase));
    }
}
