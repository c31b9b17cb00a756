using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Defense in depth, <i>not</i> the primary control.
///
/// <para>
/// A delegating tool call is treated as already authorized by the bus ACL and passes through.
/// For other tools, the command name is taken from the tool's
/// <c>calrorel.command_token</c> / <c>calrorel.command_token_by_target</c> property, and the
/// principal is checked against <see cref="IAgentPermissionCheck"/>.
/// </para>
/// </summary>
public sealed class RbacToolGate
{
    private IAgentPermissionCheck _permissionCheck;

    private AgentIdentity _identity;

    public RbacToolGate(IAgentPermissionCheck check, AgentIdentity identity)
    {
        _permissionCheck = check;
        _identity = identity;
    }

    /// <summary>
    /// Overload for callers with no argument context.
    /// </summary>
    public ValueTask<object?> ExecuteAsync(string toolName, IReadOnlyDictionary<string, object?> toolProperties, Func<CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
        => ExecuteAsync(toolName, toolProperties, null, next, cancellationToken);

    public async ValueTask<object?> ExecuteAsync(string toolName, IReadOnlyDictionary<string, object?> toolProperties, IReadOnlyDictionary<string, object?> arguments, Func<CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
    {
        // A delegation tool skips the command check entirely, because its authorization is left to
        // the bus ACL.
        if (toolProperties != null && toolProperties.ContainsKey("calrorel.delegation_target"))
        {
            return await next(cancellationToken).ConfigureAwait(false);
        }

        // Local and ACL-checked framework tools are not user commands, so there is no command
        // token to check.
        if (toolProperties != null
            && (toolProperties.ContainsKey("calrorel.local_tool")
                || toolProperties.ContainsKey("calrorel.acl_checked")))
        {
            return await next(cancellationToken).ConfigureAwait(false);
        }

        bool byTarget;
        // byTarget tells a missing target mapping, which is a permission denial, apart from a tool
        // with no command at all.
        string commandToken = ResolveCommandToken(toolProperties, arguments, out byTarget);
        if (commandToken == null)
        {
            return byTarget
                ? Error("unauthorized", $"Permission denied: no command is mapped for the target given to '{toolName}'.")
                : Error("unknown_tool", $"'{toolName}' is not a tool this agent can run.");
        }

        // The task's principal wins over the agent's own broker user, so a delegated task is
        // checked as the user who asked for it.
        string principal = AgentRunScope.Current?.Principal ?? _identity.BrokerUser;
        if (!_permissionCheck.IsCommandAllowed(principal, commandToken, out string denyReason))
        {
            // The checker's reason is shown when it gives one; otherwise a generic message names
            // the user and tool.
            return Error("unauthorized", "Permission denied: " + (denyReason ?? $"user '{principal}' may not call '{toolName}'"));
        }

        return await next(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<object?> InvokeAsync(AIAgent agent, FunctionInvocationContext context, Func<FunctionInvocationContext, CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
        => ExecuteAsync(context.Function.Name, context.Function.AdditionalProperties, context.Arguments, ct => next(context, ct), cancellationToken);

    // Derived from the tool's own declared properties.
    // Returns null (byTarget=false) when the tool declares neither key.
    private static string ResolveCommandToken(IReadOnlyDictionary<string, object?> toolProperties, IReadOnlyDictionary<string, object?> arguments, out bool byTarget)
    {
        byTarget = false;
        if (toolProperties == null)
        {
            return null;
        }

        // 1) Single static token.
        if (toolProperties.TryGetValue("calrorel.command_token", out object staticToken))
        {
            // When the static key is present, it is final: a blank or non-string value returns
            // null, and the by-target map is not consulted.
            return (staticToken as string) is { } t && !string.IsNullOrWhiteSpace(t) ? t : null;
        }

        // 2) Target-derived: key off the named scope argument.
        if (!toolProperties.TryGetValue("calrorel.command_token_by_target", out object byTargetValue)
            || byTargetValue is not IReadOnlyDictionary<string, string> byTargetMap)
        {
            return null;
        }

        byTarget = true;

        string scopeArgument = toolProperties.TryGetValue("calrorel.scope_argument", out object scopeArg) ? scopeArg as string : null;

        string target = null;
        if (scopeArgument != null && arguments != null && arguments.TryGetValue(scopeArgument, out object raw))
        {
            // Arguments may come as plain strings or as JSON elements from the model; any other
            // shape yields no target, and the call is denied.
            target = raw switch
            {
                string s => s,
                System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } e => e.GetString(),
                _ => null
            };
        }

        // Map lookup uses the dictionary's own comparer, so the target must match a key exactly
        // under that comparer.
        if (target == null || !byTargetMap.TryGetValue(target, out string derived))
        {
            return null;
        }

        return derived;
    }

    private static string Error(string code, string message) => $"{code}: {message}";
}
