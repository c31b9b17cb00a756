using TalroTix.Agents.Bus;

namespace TalroTix.Agents.Guards;

/// <summary>The failure codes the dispatcher's guards end a task with; the same strings as
/// <see cref="AgentFailures"/>.</summary>
public static class AgentErrorCodes
{
    public const string AgentBusy = AgentFailures.AgentBusy;
    public const string BudgetExhausted = AgentFailures.BudgetExhausted;
    public const string DeadlineExceeded = AgentFailures.DeadlineExceeded;
    public const string InvalidOutput = AgentFailures.InvalidOutput;
}
