using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using TalroTix.Agents.Bus;
using TalroTix.Commands;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Trace-emitting tool middleware that publishes an
/// <see cref="AgentTopics.Stream"/>-per-task event pair around every tool invocation: a <c>tool_call</c> (tool name + redacted
/// argument preview) before, and a <c>tool_result</c> (outcome + timing, or the error message) after. It never swallows an
/// exception — on the failure path it publishes the <c>error</c> outcome and rethrows, so a tool failure still fails the run.
/// Argument previews and result tails are credential-redacted and length-bounded before they leave the process.
/// </summary>
public sealed class TraceMiddleware
{
    private readonly IAgentStreamPublisher publisher;
    private readonly string agentName;
    private readonly string? fallbackTaskId;
    private const int PreviewLength = 200;

    public TraceMiddleware(IAgentStreamPublisher publisher, string agentName, string? fallbackTaskId = null)
    {
        this.publisher = publisher;
        this.agentName = agentName;
        this.fallbackTaskId = fallbackTaskId;
    }

    public async ValueTask<object?> ExecuteAsync(
        string toolName,
        IEnumerable<KeyValuePair<string, object?>>? arguments,
        Func<CancellationToken, ValueTask<object?>> next,
        CancellationToken cancellationToken)
    {
        AgentEnvelope? envelope = AgentRunScope.Current;
        // Prefer the ambient run's task id, then the constructor fallback, so events still land on
        // a per-task topic outside a run scope.
        string taskId = envelope?.TaskId ?? fallbackTaskId ?? "unknown";
        string topic = AgentTopics.Stream(agentName, taskId);

        Publish(topic, AgentStreamEvents.ToolCall(envelope, agentName, toolName, PreviewOf(arguments), taskId));
        // Timing starts after the tool_call event is published, so the duration excludes publish
        // time.
        long started = Stopwatch.GetTimestamp();

        object? result;
        string resultText;
        try
        {
            result = await next(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PublishResult(topic, envelope, taskId, toolName, "error", ex.Message, started);
            // A bare throw keeps the original stack trace.
            throw;
        }

        // A null result becomes the empty string, which is what the outcome is derived from.
        resultText = result?.ToString() ?? string.Empty;
        PublishResult(topic, envelope, taskId, toolName, AgentStreamEvents.OutcomeOf(resultText), resultText, started);
        return result;
    }

    // Function-invocation middleware entry point: forwards the invoked function's name and arguments to ExecuteAsync.
    public ValueTask<object?> InvokeAsync(
        Microsoft.Agents.AI.AIAgent agent,
        Microsoft.Extensions.AI.FunctionInvocationContext context,
        Func<Microsoft.Extensions.AI.FunctionInvocationContext, System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<object?>> next,
        System.Threading.CancellationToken cancellationToken)
    {
        return ExecuteAsync(context.Function.Name, context.Arguments, ct => next(context, ct), cancellationToken);
    }

    /// <summary>Bounded, credential-redacted preview of a tool's arguments.</summary>
    internal static string PreviewOf(IEnumerable<KeyValuePair<string, object?>>? arguments)
    {
        if (arguments is null)
        {
            return "{}";
        }

        string raw;
        try
        {
            var redacted = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Duplicate keys keep the last value, because the indexer overwrites.
            foreach ((string key, object? value) in arguments)
            {
                // Only string values, raw or JSON-string elements, are redacted; nested objects
                // and arrays pass through as they are.
                redacted[key] = RedactValue(value);
            }

            raw = JsonSerializer.Serialize(redacted);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            // Arguments that cannot be serialized produce an empty-object preview instead of
            // failing the tool call.
            raw = "{}";
        }

        return Truncate(raw);
    }

    private static object? RedactValue(object? value) => value switch
    {
        string text => LotCommandDispatcher.RedactSensitiveWithClauses(text),
        JsonElement { ValueKind: JsonValueKind.String } element => LotCommandDispatcher.RedactSensitiveWithClauses(element.GetString() ?? string.Empty),
        _ => value,
    };

    /// <summary>
    /// Truncation comes after redaction, so a secret cut in half by the limit is not left partly
    /// visible. A 250-character text becomes its first 200 characters plus "...", 203 in all.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= PreviewLength ? text : string.Concat(text.AsSpan(0, PreviewLength), "...");

    private void PublishResult(string topic, AgentEnvelope? envelope, string taskId, string toolName, string outcome, string resultText, long started)
    {
        // Milliseconds are truncated toward zero, so a 0.9 ms call reports 0.
        long durationMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        Publish(topic, AgentStreamEvents.ToolResult(envelope, agentName, toolName, outcome, Truncate(LotCommandDispatcher.RedactSensitiveWithClauses(resultText)), durationMs, taskId));
    }

    // Best-effort: a broker that cannot accept a write must not turn a successful tool invocation into a middleware failure.
    private void Publish(string topic, string payload)
    {
        try
        {
            publisher.Publish(topic, payload);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to publish agent trace event to {Topic}", topic);
        }
    }
}
