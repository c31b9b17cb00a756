using System.Text.Json;
using TalroTix.Agents.Definition;
using TalroTix.Agents.ToolSurface;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Refuses a tool call whose scope value (the topic, target, connector or MCP tool the model named)
/// lies outside every grant of the tool's merged scope. A function carrying no scope, or a call
/// with no scope value, is left to the tool's own checks.
/// </summary>
public sealed class AgentScopeGate
{
    public async ValueTask<object?> ExecuteAsync(
        IReadOnlyDictionary<string, object?>? properties,
        IReadOnlyDictionary<string, object?>? arguments,
        Func<CancellationToken, ValueTask<object?>> next,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(next);

        if (properties is null
            || !properties.TryGetValue(AgentToolSurface.ToolScopeKey, out var scopeObj)
            || scopeObj is not AgentToolScope scope)
        {
            return await next(cancellationToken).ConfigureAwait(false);
        }

        var value = ScopeValue(properties, arguments);
        if (value is null || scope.Unscoped)
        {
            return await next(cancellationToken).ConfigureAwait(false);
        }

        if (scope.LevelOf(granted => Covers(scope.Tool, granted, value)) is null)
        {
            return AgentToolSurface.Refusal("out_of_scope", $"'{value}' is outside what '{scope.Tool}' was granted.");
        }

        return await next(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The function-invocation hook of the agent pipeline.</summary>
    public ValueTask<object?> InvokeAsync(AIAgent agent, FunctionInvocationContext context,
        Func<FunctionInvocationContext, CancellationToken, ValueTask<object?>> next, CancellationToken cancellationToken)
        => ExecuteAsync(context.Function.AdditionalProperties, context.Arguments, ct => next(context, ct), cancellationToken);

    /// <summary>
    /// The literal scope value of a call: the value the function carries itself (an MCP tool's
    /// "&lt;connection&gt;.&lt;tool&gt;"), else the text of the argument the function names as its scope
    /// argument; null when there is neither.
    /// </summary>
    public static string? ScopeValue(IReadOnlyDictionary<string, object?>? properties, IReadOnlyDictionary<string, object?>? arguments)
    {
        if (properties is null)
        {
            return null;
        }

        if (properties.TryGetValue(AgentToolSurface.ScopeValueKey, out var fixedValue) && fixedValue is string fixedText)
        {
            return fixedText;
        }

        if (arguments is null
            || !properties.TryGetValue(AgentToolSurface.ScopeArgumentKey, out var argumentName)
            || argumentName is not string name
            || !arguments.TryGetValue(name, out var raw)
            || raw is null)
        {
            return null;
        }

        return raw switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
            JsonElement element => element.GetRawText(),
            _ => Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Whether one granted scope entry of <paramref name="tool"/> covers the call's value.</summary>
    public static bool Covers(string tool, string granted, string value)
    {
        if (string.IsNullOrEmpty(granted) || value is null)
        {
            return false;
        }

        switch (AgentToolGrant.Canonical(tool))
        {
            case "read_mqtt":
                // The model supplies a filter: the grant must cover all it could match.
                return AgentTopicScope.CoversFilter(granted, value);
            case "write_mqtt":
                return AgentTopicScope.CoversTopic(granted, value);
            case "mcp":
                // "<conn>.*" grants every tool of that connection; otherwise the exact tool.
                return granted.EndsWith(".*", StringComparison.Ordinal)
                    ? value.StartsWith(granted[..^1], StringComparison.Ordinal) && value.Length > granted.Length - 1
                    : string.Equals(granted, value, StringComparison.Ordinal);
            case "execute_routes":
                // A route name grants all its events; "<route>.<event>" grants that one event.
                return string.Equals(granted, value, StringComparison.Ordinal)
                    || (!granted.Contains('.', StringComparison.Ordinal)
                        && value.StartsWith(granted + ".", StringComparison.Ordinal));
            case "create_lot":
                // Kinds are matched ignoring case, as the definition accepts them.
                return string.Equals(granted, value, StringComparison.OrdinalIgnoreCase);
            default:
                return string.Equals(granted, value, StringComparison.Ordinal);
        }
    }
}
