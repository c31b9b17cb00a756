namespace TalroTix.Agents.Bus;

/// <summary>Raised when a task's shared budget is spent.</summary>
public sealed class AgentBudgetExhaustedException : Exception
{
    /// <summary>
    /// Carries only a message; which task's budget ran out must be written into that message by the
    /// thrower.
    /// </summary>
    public AgentBudgetExhaustedException(string message) : base(message)
    {
    }
}
