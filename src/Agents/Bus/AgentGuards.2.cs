namespace TalroTix.Agents.Bus;

/// <summary>
/// Why a delegation was refused. A callee hearing one of these reports it as an error in ordinary
/// language for its own user ("that went around in a circle") rather than as a stack trace.
/// </summary>
public sealed record AgentGuardFailure(string Code, string Message);

/// <summary>
/// Delegation guardrails, enforced before any token is spent.
///
/// v1's controls are cycle prevention, a hop limit, the task deadline, and the root budget —
/// together they bound cost without knowing anything about prices.
/// </summary>
public static class AgentGuards
{
    /// <summary>Whether delegating from this envelope's agent to <paramref name="targetAgent"/> may proceed.</summary>
    public static AgentGuardFailure? CheckDelegation(AgentEnvelope envelope, string targetAgent)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetAgent);

        // Ordinal comparison: agent names that differ only in case count as different agents and
        // do not trip the cycle check.
        if (envelope.Path.Contains(targetAgent, StringComparer.Ordinal))
        {
            return new AgentGuardFailure(
                AgentFailures.CycleDetected,
                $"'{targetAgent}' is already on this delegation path ({string.Join(" -> ", envelope.Path)}).");
        }

        // `>=`, not `>`: a root task's Path already holds its own agent, so entering a run at all
        // has consumed one hop.
        if (envelope.Path.Count >= envelope.MaxHops)
        {
            // With the default MaxHops of 4, a root path [a] can delegate to b, c and d; from
            // [a,b,c,d] a fifth delegation is refused.
            return new AgentGuardFailure(
                AgentFailures.HopLimit,
                $"Delegation hop limit of {envelope.MaxHops} reached ({string.Join(" -> ", envelope.Path)}).");
        }

        // Cycle and hop checks come first, so a refused target is reported as such even when the
        // deadline or budget is also spent.
        return CheckRun(envelope);
    }

    /// <summary>Checks that need no target: deadline and budget.</summary>
    public static AgentGuardFailure? CheckRun(AgentEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // At exactly the deadline the task already counts as late.
        if (DateTime.UtcNow >= envelope.DeadlineUtc)
        {
            return new AgentGuardFailure(
                AgentFailures.DeadlineExceeded,
                $"The deadline for task '{envelope.RootTaskId}' passed at {envelope.DeadlineUtc:O}.");
        }

        // The budget object is shared across the whole chain, so spending by any sibling or child
        // can make this fail for all of them.
        if (envelope.Budget.IsExhausted)
        {
            return new AgentGuardFailure(
                AgentFailures.BudgetExhausted,
                $"The budget for task '{envelope.RootTaskId}' is spent.");
        }

        // Null means the run may proceed; callers treat any non-null value as a refusal.
        return null;
    }
}
