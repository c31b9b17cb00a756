using System.Text.Json;
using TalroTix.Agents.Bus;

namespace TalroTix.Agents;

/// <summary>
/// The per-run handoff point between an agent turn and the workflow that owns it.
/// </summary>
/// <remarks>
/// The AI function invocation pipeline is the one place that sees every function call the
/// model asks for, a host tool or a remote MCP one alike, so approval lives there rather
/// than in any particular tool. When a call needs an operator, this context records that
/// the run must suspend and stores the resume data.
///
/// One instance belongs to one run.
/// </remarks>
public sealed class AgentApprovalContext
{
    /// <summary>
    /// Null until the first successful TryHandOff, then never replaced; read and written only under
    /// _gate.
    /// </summary>
    private AgentHandoff? _handoff;
    /// <summary>
    /// One lock guards the handoff, deferred list, decisions and replay, so a reader never sees one
    /// of them half-updated against another.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<AgentDeferredCall> _deferred = [];

    // The decisions already given for this run, keyed by call id.
    private readonly Dictionary<string, AgentApprovalDecision> _decisions = new(StringComparer.Ordinal);

    // Deferred calls queued for the first model request to re-attempt.
    private IReadOnlyList<AgentDeferredCall>? _replay;

    /// <summary>
    /// Creates the context for one run.
    /// </summary>
    /// <param name="canSuspend">
    /// Whether the run can actually park: it has a conversation and an approval that has
    /// not already been granted.
    /// </param>
    public AgentApprovalContext(bool canSuspend)
    {
        CanSuspend = canSuspend;
        // Starts empty so callers never see null; an initializer can replace it.
        ResumeCalls = [];
    }

    /// <summary>
    /// Whether a deferred call can be recorded against a workflow step at all.
    /// </summary>
    public bool CanSuspend { get; }

    /// <summary>
    /// The turn's outcome as the workflow sees it, or null while approval has stopped neither a call
    /// nor the run itself. Set through <see cref="TryHandOff"/>.
    /// </summary>
    public AgentHandoff? Handoff
    {
        get
        {
            lock (_gate)
            {
                return _handoff;
            }
        }
    }

    /// <summary>
    /// Ends the run with a verdict to deliver, or reports that one already stands.
    /// </summary>
    /// <remarks>
    /// First set wins. False leaves a concurrent caller free to settle what it deferred.
    /// </remarks>
    public bool TryHandOff(AgentHandoff handoff)
    {
        ArgumentNullException.ThrowIfNull(handoff);

        lock (_gate)
        {
            // Once a handoff stands it is kept; a later verdict is reported back as false instead
            // of overwriting it.
            if (_handoff is not null)
            {
                return false;
            }

            _handoff = handoff;
            return true;
        }
    }

    /// <summary>
    /// The channel's carried conversation to resume from. Null on a fresh wake.
    /// </summary>
    public JsonElement? ResumeState { get; init; }

    /// <summary>
    /// The channel's deferred calls when they arrived as an array rather than inside the
    /// state envelope; empty when they did not.
    /// </summary>
    public IReadOnlyList<AgentDeferredCall> ResumeCalls { get; init; }

    /// <summary>
    /// Every call this run has deferred, in the order it asked for them.
    /// </summary>
    public IReadOnlyList<AgentDeferredCall> Deferred
    {
        get
        {
            lock (_gate)
            {
                // A snapshot copy, so a caller can enumerate while another thread keeps deferring.
                return [.. _deferred];
            }
        }
    }

    /// <summary>
    /// Records a call that needs an operator decision.
    /// </summary>
    public void Defer(AgentDeferredCall call)
    {
        ArgumentNullException.ThrowIfNull(call);

        lock (_gate)
        {
            _deferred.Add(call);
        }
    }

    /// <summary>
    /// Records the decision that answers a deferred call in this run.
    /// </summary>
    /// <param name="callId">The id of the deferred call.</param>
    /// <param name="decision">The operator's decision.</param>
    public void Decide(string callId, AgentApprovalDecision decision)
    {
        lock (_gate)
        {
            // A repeated decision for the same id replaces the earlier one, so only the latest is
            // taken.
            _decisions[callId] = decision;
        }
    }

    /// <summary>
    /// Takes and removes the decision recorded for a deferred call.
    /// </summary>
    /// <remarks>
    /// Taking a decision is how a deferred call is consumed: it is removed here, so the
    /// same decision cannot be taken twice. Returns false when no decision is recorded for
    /// the id.
    /// </remarks>
    /// <param name="callId">The deferred call's id.</param>
    /// <param name="decision">
    /// Receives the operator's decision when one was recorded.
    /// </param>
    public bool TryTakeDecision(string callId, out AgentApprovalDecision? decision)
    {
        lock (_gate)
        {
            // Remove-with-out makes the read and the consume one step under the lock, so two
            // callers cannot both take one decision.
            return _decisions.Remove(callId, out decision);
        }
    }

    /// <summary>
    /// Queues deferred calls for the first model request to re-attempt.
    /// </summary>
    public void SetReplay(IReadOnlyList<AgentDeferredCall> calls)
    {
        lock (_gate)
        {
            // Replaces any replay not yet taken rather than appending to it.
            _replay = calls;
        }
    }

    /// <summary>
    /// Takes the queued replay calls, if any, exactly once.
    /// </summary>
    public IReadOnlyList<AgentDeferredCall>? TakeReplay()
    {
        lock (_gate)
        {
            IReadOnlyList<AgentDeferredCall>? replay = _replay;
            // Cleared on take, so a second model request in the same run finds null and replays
            // nothing.
            _replay = null;
            return replay;
        }
    }
}
