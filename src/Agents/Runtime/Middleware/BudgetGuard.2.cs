using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Enforce the remaining budget (tokens / iterations / wall-clock deadline) around each
/// tool invocation.
///
/// <para>
/// The budget is checked before the call goes on: an expired deadline, a spent budget or a reached
/// iteration limit turns the call into an error result instead of running the tool.
/// </para>
/// </summary>
public sealed class BudgetGuard
{
    private BudgetRef _fallback;

    public BudgetGuard(BudgetRef fallback)
    {
        _fallback = fallback;
    }

    public async ValueTask<object?> ExecuteAsync(
        string toolName,
        Func<CancellationToken, ValueTask<object?>> next,
        CancellationToken cancellationToken)
    {
        // Prefer the ambient envelope budget: it carries the governed budget and deadline of the
        // task. Fall back to the construction-time budget only when running outside a task.
        TalroTix.Agents.Bus.AgentEnvelope envelope = AgentRunScope.Current;
        // A null envelope always uses the fallback, so this line never dereferences a null budget
        // unless the fallback itself is null.
        BudgetRef budget = envelope?.Budget ?? _fallback;

        // The envelope deadline is checked as well as the budget's own, so whichever comes first
        // stops the call.
        if (budget.IsExpired || (envelope != null && DateTime.UtcNow >= envelope.DeadlineUtc))
        {
            return "deadline_exceeded: may not call '" + toolName + "'";
        }

        if (budget.IsExhausted)
        {
            return "budget_exhausted: the task's budget is spent before calling '" + toolName + "'";
        }

        // Iterations are counted on the task's usage only inside a task, against the fallback's
        // limit; outside a task the budget object counts them itself.
        TalroTix.Agents.Bus.AgentTaskUsage usage = (envelope == null) ? null : AgentRunScope.Usage;
        bool accepted = (usage == null) ? budget.TryBeginIteration() : usage.TryBeginIteration(_fallback.MaxIterations);
        if (!accepted)
        {
            return "budget_exhausted: iteration limit reached before calling '" + toolName + "'";
        }

        // Limits are checked only before the tool runs; a call that starts in time is not cut off
        // by a deadline passing during it.
        return await next(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<object?> InvokeAsync(
        AIAgent agent,
        FunctionInvocationContext context,
        Func<FunctionInvocationContext, CancellationToken, ValueTask<object?>> next,
        CancellationToken cancellationToken)
        => ExecuteAsync(context.Function.Name, ct => next(context, ct), cancellationToken);
}
