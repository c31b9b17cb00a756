using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Agents.ToolSurface;
using TalroTix.Commands;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Holds a ConfirmWrite tool before its handler runs, until a named approver approves.
///
/// In a run that can suspend, the call is deferred and the task is terminated until a later delivery
/// resumes it; otherwise the gate waits for the approver's answer in place. A refusal is returned as the
/// tool's result, so the audit still sees a handled tool.
/// </summary>
public sealed class ApprovalGate
{
    /// <summary>
    /// _approvals answers only the in-place wait; a run that can suspend uses
    /// AgentRunScope.Approvals instead.
    /// </summary>
    private readonly AgentApprovals _approvals;
    private readonly string _agentName;
    public ApprovalGate(AgentApprovals approvals, string agentName)
    {
        _approvals = approvals;
        _agentName = agentName;
    }
    public async ValueTask<object?> ExecuteAsync(string toolName, string callId, IReadOnlyDictionary<string, object?>? properties, IReadOnlyDictionary<string, object?> arguments, Action terminate, Func<CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(terminate);
        ArgumentNullException.ThrowIfNull(next);

        // The scope rides in the function's additional properties; a missing key or a value of
        // another type both count as no scope.
        if (properties == null || !properties.TryGetValue("calrorel.tool_scope", out var scopeObj)
            || scopeObj is not AgentToolScope scope)
        {
            // Without a scope there is nothing to gate; the call runs as discovered.
            return (await next(cancellationToken).ConfigureAwait(false))!;
        }

        // The level is the level of the scope argument's literal value.
        var scopeValue = AgentScopeGate.ScopeValue(properties, arguments);
        // With no scope argument the tool's own level applies; otherwise the level is whatever
        // granted entry covers the literal value, and no match yields null, which is not
        // WriteConfirm.
        var level = scopeValue == null
            ? (AgentToolLevel?)scope.Level
            : scope.LevelOf(granted => AgentScopeGate.Covers(scope.Tool, granted, scopeValue));
        if (level != AgentToolLevel.WriteConfirm)
        {
            // Not a confirmed write: never parked.
            return (await next(cancellationToken).ConfigureAwait(false))!;
        }

        var approvals = AgentRunScope.Approvals;
        var envelope = AgentRunScope.Current;
        // Both the run's approval store and its envelope are needed: the store to defer or decide,
        // the envelope to go into the request.
        if (approvals == null || envelope == null)
        {
            // A confirmed write with nobody to confirm it refuses.
            return Refused("a confirmed write can only be approved inside a running task.");
        }

        // Second pass: the handler is about to run after an approval.
        if (!string.IsNullOrEmpty(callId) && approvals.TryTakeDecision(callId, out var decision))
        {
            return decision.Approved
                ? (await next(cancellationToken).ConfigureAwait(false))!
                : Refused(DeclinedMessage(scope.Tool, decision));
        }

        var requirement = AgentToolSurface.ApprovalRequirementOf(properties, scopeValue);
        if (requirement == null)
        {
            // A confirmed write that names no approver cannot be approved, so it cannot run.
            return Refused($"'{scope.Tool}' named nothing an approver could be checked against.");
        }
        // The approval id is fresh on every park, so a re-parked call gets a new request, not the
        // old one.
        var request = new AgentApprovalRequest(
            ApprovalId: Guid.NewGuid().ToString("N"),
            Agent: _agentName,
            Envelope: envelope,
            Tool: scope.Tool,
            Arguments: Redacted(arguments),
            Requirement: requirement,
            RequestedAtUtc: DateTime.UtcNow,
            Target: scopeValue);

        // Defer must come before terminate, so the call is recorded before the run stops invoking
        // functions.
        if (approvals.CanSuspend)
        {
            // The stored arguments are an unredacted copy, since the replay must hand the handler
            // exactly what the model sent; only the request gets redacted values.
            approvals.Defer(new AgentDeferredCall(callId, toolName, Copy(arguments), request));
            terminate();
            // terminate means the handler never ran, so this string is what the tool reported.
            return $"approval_pending: '{scope.Tool}' is waiting for approval {request.ApprovalId}.";
        }

        // Without suspension this awaits the answer in place, holding the run open until the
        // approver answers or the token is cancelled.
        var answer = await _approvals.WaitAsync(request, cancellationToken).ConfigureAwait(false);
        return answer.Approved
            ? (await next(cancellationToken).ConfigureAwait(false))!
            : Refused(DeclinedMessage(scope.Tool, answer));
    }

    // The function-invocation hook of the agent pipeline; the agent itself is not used.
    public ValueTask<object?> InvokeAsync(Microsoft.Agents.AI.AIAgent agent, Microsoft.Extensions.AI.FunctionInvocationContext context,
        Func<Microsoft.Extensions.AI.FunctionInvocationContext, CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
        => ExecuteAsync(context.Function.Name, context.CallContent?.CallId ?? string.Empty, context.Function.AdditionalProperties,
            context.Arguments, () => context.Terminate = true,
            ct => next(context, ct), cancellationToken);

    private static string DeclinedMessage(string tool, AgentApprovalDecision decision)
    {
        // Only the state "expired" is worded as a timeout; any other declined state names the
        // approver.
        var reason = decision.State == "expired" ? "nobody answered the approval request in time" : $"'{decision.Approver}' refused it";
        return string.IsNullOrWhiteSpace(decision.Reason) ? $"'{tool}' was not run: {reason}." : $"'{tool}' was not run: {reason} ({decision.Reason}).";
    }

    private static string Refused(string message) => "approval_refused: " + message;

    // The arguments are re-used verbatim on the second pass, so the copy taken at park time must not
    // still be the JsonElement rows the function application handed over.
    private static Dictionary<string, object?> Copy(IReadOnlyDictionary<string, object?> arguments)
    {
        var copy = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in arguments)
            copy[name] = value is System.Text.Json.JsonElement element ? element.Clone() : value;
        return copy;
    }

    // The argument record is stored for the approver to read, so it gets the command path's redaction.
    private static Dictionary<string, object?> Redacted(IReadOnlyDictionary<string, object?> arguments)
    {
        var redacted = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in arguments)
        {
            // Strings, plain or as JSON strings, are redacted; other JSON values are cloned and
            // any other value is kept as is.
            redacted[name] = value is string text ? LotCommandDispatcher.RedactSensitiveWithClauses(text)
                : value is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } s ? LotCommandDispatcher.RedactSensitiveWithClauses(s.GetString() ?? string.Empty)
                : value is System.Text.Json.JsonElement element ? element.Clone() : value;
        }
        return redacted;
    }
}
