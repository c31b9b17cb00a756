/*
 * Checks a run's deadline and budget before each tool call, returning an error string in place of
 * the tool result when a limit is hit, and otherwise awaiting the wrapped call. The budget comes
 * from the ambient run scope, or from the constructor's fallback when no scope is active.
 */
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

public sealed class BudgetGuard
{
    private readonly BudgetRef _fallback;

    public BudgetGuard(BudgetRef fallback) => _fallback = fallback;

    public async ValueTask<object?> ExecuteAsync(string toolName, Func<CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
    {
        var envelope = AgentRunScope.Current;
        var budget = envelope?.Budget ?? _fallback;

        // The deadline is checked before exhaustion, so a run that is both expired and spent
        // reports the deadline.
        if (budget.IsExpired || (envelope != null && DateTime.UtcNow >= envelope.DeadlineUtc))
            return $"deadline_exceeded: may not call '{toolName}'";
        if (budget.IsExhausted)
            return $"budget_exhausted: the task's budget is spent before calling '{toolName}'";
        var usage = envelope is not null ? AgentRunScope.Usage : null;
        // Per-run usage, when present, counts iterations against the fallback's MaxIterations
        // rather than the scope budget's own.
        if (!(usage is not null ? usage.TryBeginIteration(_fallback.MaxIterations) : budget.TryBeginIteration()))
            return $"budget_exhausted: iteration limit reached before calling '{toolName}'";

        return await next(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adapts function-invocation middleware to ExecuteAsync, keyed by the function's name.
    /// </summary>
    public ValueTask<object?> InvokeAsync(AIAgent agent, FunctionInvocationContext context,
        Func<FunctionInvocationContext, CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
        => ExecuteAsync(context.Function.Name, ct => next(context, ct), cancellationToken);
}
