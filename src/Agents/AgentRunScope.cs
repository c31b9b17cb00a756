using TalroTix.Agents.Bus;

namespace TalroTix.Agents;

/// <summary>Handoff emitted by the run middleware for the host orchestration bridge.</summary>
/// <param name="Target">Downstream agent to activate.</param>
/// <param name="Child">Child envelope whose trace, blackboard and session continue the handoff.</param>
public sealed record AgentHandoff(string Target, AgentEnvelope Child);

/// <summary>A model-requested tool call parked behind a connected operator's approval by the approval
/// function middleware: the host orchestration bridge announces the request, republishes it to the
/// blackboard topic the human (or agent) answers, and on its verdict runs the continuation - the tool
/// call with its pre-resolved arguments - so denial or timeout returns the bridged denial error exactly
/// as inline approval does, without holding the turn open while the human decides.</summary>
/// <param name="CallId">Correlation id shared by the record, the request and the response message.</param>
/// <param name="ToolName">Tool the host runs once approved.</param>
/// <param name="Arguments">Arguments the model requested, resolved by the parking middleware.</param>
/// <param name="Request">Approval request announced once a trace id and response topic attach.</param>
public sealed record AgentDeferredCall(
    string CallId,
    string ToolName,
    IReadOnlyDictionary<string, object> Arguments,
    AgentApprovalRequest Request);

/// <summary>Current tool-calling run, restored when nested middleware returns.</summary>
/// <remarks>
/// <para>
/// AsyncLocal keeps concurrent broker-driven runs isolated and gives pricing plus approval middleware
/// access to the current envelope without relying on shared mutable run state.
/// </para>
/// <para>
/// Holds the current envelope and its task usage, so the turn's token usage lands on the task the
/// agent runs under. Restoration is still mandatory in a finally block by callers.
/// </para>
/// </remarks>
public static class AgentRunScope
{
    /// <summary>
    /// Each async flow sees its own values. Setting them inside a child flow does not leak back to
    /// the caller's context.
    /// </summary>
    private static readonly AsyncLocal<AgentEnvelope> CurrentEnvelope = new();
    private static readonly AsyncLocal<AgentTaskUsage> CurrentTaskUsage = new();
    private static readonly AsyncLocal<AgentApprovalContext> CurrentApprovals = new();

    /// <summary>Envelope for the current tool-calling run, or <c>null</c> when no run installed one.</summary>
    public static AgentEnvelope Current => CurrentEnvelope.Value;

    /// <summary>Task usage ledger for the current run, or <c>null</c> when no run installed one.</summary>
    public static AgentTaskUsage Usage => CurrentTaskUsage.Value;

    /// <summary>The current run's approval surface, or <c>null</c> when no run installed one.</summary>
    public static AgentApprovalContext Approvals => CurrentApprovals.Value;

    /// <summary>Installs a fresh task usage ledger for the current async run.</summary>
    /// <param name="envelope">Envelope that agent, pricing and approval middleware inspect.</param>
    /// <returns>Scope that restores the previous envelope and usage when disposed.</returns>
    public static IDisposable Push(AgentEnvelope envelope) => Push(envelope, new AgentTaskUsage());

    /// <summary>Installs an envelope and an explicit task usage ledger for the current async run,
    /// with a disconnected approval surface.</summary>
    public static IDisposable Push(AgentEnvelope envelope, AgentTaskUsage usage)
    {
        // A scope pushed without approvals gets a fresh context built with false, so middleware
        // never reads a null approval surface inside a run.
        return Push(envelope, usage, new AgentApprovalContext(false));
    }

    /// <summary>Installs an envelope, a task usage ledger and an approval surface for the current
    /// async run - the whole per-message AsyncLocal scope, restored together when disposed.</summary>
    public static IDisposable Push(AgentEnvelope envelope, AgentTaskUsage usage, AgentApprovalContext approvals)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(approvals);

        // The three previous values are captured together and restored together, so nested pushes
        // unwind like a stack when disposed in reverse order.
        Restore restore = new(CurrentEnvelope.Value, CurrentTaskUsage.Value, CurrentApprovals.Value);
        // Assigned only after all three null checks, so a failing argument leaves the current
        // scope untouched.
        CurrentEnvelope.Value = envelope;
        CurrentTaskUsage.Value = usage;
        CurrentApprovals.Value = approvals;
        return restore;
    }

    /// <summary>Synchronous scope restorer for stack-like middleware usage.</summary>
    /// <param name="previousEnvelope">Envelope visible before this scope was pushed.</param>
    /// <param name="previousUsage">Usage ledger visible before this scope was pushed.</param>
    /// <param name="previousApprovals">Approval surface visible before this scope was pushed.</param>
    private sealed class Restore(AgentEnvelope previousEnvelope, AgentTaskUsage previousUsage,
            AgentApprovalContext previousApprovals) : IDisposable
    {
        private readonly AgentEnvelope _previousEnvelope = previousEnvelope;
        private readonly AgentTaskUsage _previousUsage = previousUsage;
        private readonly AgentApprovalContext _previousApprovals = previousApprovals;
        private bool _disposed;

        /// <summary>Restores the previous AsyncLocal run scope.</summary>
        public void Dispose()
        {
            // A second Dispose is a no-op. Without this, disposing twice after a later push would
            // restore an outer scope over an inner one still in use.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Restoring writes into the AsyncLocal of the disposing flow. Disposing on a different
            // flow than Push ran on does not restore the original caller.
            CurrentEnvelope.Value = _previousEnvelope;
            CurrentTaskUsage.Value = _previousUsage;
            CurrentApprovals.Value = _previousApprovals;
        }
    }
}
