/*
 * Checks run before a task is delegated or run. Each returns null when the task may proceed,
 * otherwise a code from AgentFailures with a readable message.
 */
namespace TalroTix.Agents.Bus;

public sealed record AgentGuardFailure(string Code, string Message);

public static class AgentGuards
{
    public static AgentGuardFailure? CheckDelegation(AgentEnvelope envelope, string targetAgent)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetAgent);

        // Names compare ordinally, so an agent differing only by case is not treated as a cycle.
        foreach (var agent in envelope.Path)
            if (string.Equals(agent, targetAgent, StringComparison.Ordinal))
                return new AgentGuardFailure(AgentFailures.CycleDetected,
                    $"'{targetAgent}' is already on this delegation path ({string.Join(" -> ", envelope.Path)}).");

        // The count includes the root agent and excludes the target. With MaxHops 4, a path of
        // three may grow to four, and a path of four is refused.
        if (envelope.Path.Count >= envelope.MaxHops)
            return new AgentGuardFailure(AgentFailures.HopLimit,
                $"Delegation hop limit of {envelope.MaxHops} reached ({string.Join(" -> ", envelope.Path)}).");

        return CheckRun(envelope);
    }

    public static AgentGuardFailure? CheckRun(AgentEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The comparison uses >=, so a task exactly at its deadline already fails.
        if (DateTime.UtcNow >= envelope.DeadlineUtc)
            return new AgentGuardFailure(AgentFailures.DeadlineExceeded,
                $"The deadline for task '{envelope.RootTaskId}' passed at {envelope.DeadlineUtc:O}.");
        if (envelope.Budget.IsExhausted)
            return new AgentGuardFailure(AgentFailures.BudgetExhausted,
                $"The budget for task '{envelope.RootTaskId}' is spent.");
        return null;
    }
}
