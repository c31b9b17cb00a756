namespace TalroTix.Agents.Bus;

using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Commands;

/// <summary>
/// Builds the payloads of the "what is running" stream, published on each task's /stream topic. A task's
/// events appear in the order the task performs each action (run-start, deltas, tool-call, tool-result,
/// hop, ... , run-end); a hop's child events are correlated by rootTaskId and interleave between the hop
/// and its parent's next event. Every event carries the envelope's identifiers, the agent acting, and an
/// ISO-8601 timestamp — enough for a subscriber to reconstruct the swimlane without asking anyone.
/// </summary>
public static class AgentStreamEvents
{
    /// <summary>
    /// Schema version of every stream, status and response payload; subscribers key on "v", so a
    /// field rename or removal needs a bump here.
    /// </summary>
    public const int Version = 1;

    public const string RunStartType = "run_start";
    public const string DeltaType = "delta";
    public const string ToolCallType = "tool_call";
    public const string ToolResultType = "tool_result";
    public const string HopType = "hop";
    public const string RunEndType = "run_end";

    public const string OutcomeOk = "ok";
    public const string OutcomeUnauthorized = "unauthorized";
    public const string OutcomeOutOfScope = "out_of_scope";
    public const string OutcomeRefused = "refused";
    public const string OutcomeError = "error";

    public const string ModeDelegate = "delegate";

    /// <summary>Long enough to describe the request, short enough to keep the stream a stream of actions.</summary>
    public const int RequestPreviewLength = 200;

    // Every caller has an envelope in scope; the literal only covers a caller that opens a run with none.
    private const string UnknownTaskId = "unknown";

    /// <summary>Opens a subscriber's swimlane for one task, and carries the request itself.</summary>
    public static string RunStart(AgentEnvelope envelope, string agent)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(RunStartType, envelope, agent, null, writer =>
        {
            writer.WriteString("origin", envelope.Origin);
            writer.WriteString("principal", envelope.Principal);
            // The preview is optional: a blank or whitespace request leaves "requestPreview" out
            // of the event entirely rather than writing null.
            var preview = RequestPreview(envelope.Payload);
            if (preview is not null)
            {
                writer.WriteString("requestPreview", preview);
            }
        });
    }

    /// <summary>
    /// The task's request, shortened for the stream: credential clauses are redacted first, so a password
    /// in a request stays out of a payload that many connections receive.
    /// </summary>
    public static string? RequestPreview(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        // Redaction runs before truncation, so a credential clause cut by the 200-character limit
        // is still caught while the whole text is visible.
        var redacted = LotCommandDispatcher.RedactSensitiveWithClauses(payload.Trim());
        // Example: a 250-character redacted request becomes its first 200 characters plus "...",
        // 203 in all; one of exactly 200 passes unchanged.
        return redacted.Length <= RequestPreviewLength ? redacted : redacted[..RequestPreviewLength] + "...";
    }

    public static string Delta(AgentEnvelope? envelope, string agent, string text, string? fallbackTaskId = null) =>
        Write(DeltaType, envelope, agent, fallbackTaskId, writer => writer.WriteString("text", text));

    public static string ToolCall(
        AgentEnvelope? envelope,
        string agent,
        string tool,
        string argumentsPreview,
        string? fallbackTaskId = null) =>
        Write(ToolCallType, envelope, agent, fallbackTaskId, writer =>
        {
            writer.WriteString("tool", tool);
            writer.WriteString("argumentsPreview", argumentsPreview);
        });

    public static string ToolResult(
        AgentEnvelope? envelope,
        string agent,
        string tool,
        string outcome,
        string preview,
        long latencyMs,
        string? fallbackTaskId = null) =>
        Write(ToolResultType, envelope, agent, fallbackTaskId, writer =>
        {
            writer.WriteString("tool", tool);
            writer.WriteString("outcome", outcome);
            writer.WriteString("preview", preview);
            writer.WriteNumber("latencyMs", latencyMs);
        });

    /// <summary>
    /// The boundary crossing, written once — it is the only event a subscriber cannot derive from the
    /// parent's own stream. `childTaskId` is what lets the child's stream be joined to this hop; `mode`
    /// leaves room for delegation forms that do not block the parent's turn.
    /// </summary>
    public static string Hop(AgentEnvelope envelope, string agent, string target, string mode, string childTaskId)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(HopType, envelope, agent, null, writer =>
        {
            writer.WriteString("target", target);
            writer.WriteString("mode", mode);
            writer.WriteString("childTaskId", childTaskId);
        });
    }

    public static string RunEnd(
        AgentEnvelope envelope,
        string agent,
        string status,
        long tokensIn,
        long tokensOut,
        decimal? cost,
        long latencyMs)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(RunEndType, envelope, agent, null, writer =>
        {
            writer.WriteString("status", status);
            writer.WriteNumber("tokensIn", tokensIn);
            writer.WriteNumber("tokensOut", tokensOut);
            // Cost is written only when pricing is known; a missing "cost" means unpriced, not
            // zero.
            if (cost is { } value)
            {
                writer.WriteNumber("cost", value);
            }

            writer.WriteNumber("latencyMs", latencyMs);
        });
    }

    /// <summary>
    /// The stable result CODE a tool result carries, read from the word before the first ": ":
    /// "unauthorized" and "out_of_scope" pass through, "error" for a failed agent or invalid output,
    /// "refused" for the other short control results, and "ok" for anything else — the text is whatever
    /// the tool produced.
    /// A result that IS a JSON object is judged first, because its payload can carry such prefixes: a failure
    /// serialized compactly is `{"message":"unknown_agent: No agent named 'ghost' ...","success":false}`, and
    /// the substring rule below would classify it "ok" because ": " first appears inside the message string.
    /// </summary>
    public static string OutcomeOf(string? resultText)
    {
        // Null or empty tool output counts as success, since there is no code to read.
        if (string.IsNullOrEmpty(resultText))
        {
            return OutcomeOk;
        }

        // A tool may serialize its result as a JSON object ("{"message":"...","success":false}"),
        // and inside such a payload the first ": " belongs to the quoted key — not to a code. Any
        // other shape is a bare string result.
        var trimmed = resultText.AsSpan().TrimStart();
        // Only a leading '{' after whitespace selects the JSON path; a JSON array or a failure
        // code inside a longer sentence falls to the prefix rule.
        if (trimmed is ['{', ..])
        {
            return ReportsFailure(resultText) ? OutcomeError : OutcomeOk;
        }

        // The result code is the word before the first ": " of a failed or out-of-scope result.
        var separator = trimmed.IndexOf(": ", StringComparison.Ordinal);
        // A separator at index 0 leaves an empty prefix, and a missing one means no code, so both
        // read as "ok".
        if (separator <= 0)
        {
            return OutcomeOk;
        }

        var prefix = trimmed[..separator];
        // The exact spellings are compared ordinally, so "Unauthorized: ..." or "agent_busy : ..."
        // read as "ok".
        return prefix switch
        {
            var p when p.SequenceEqual(OutcomeUnauthorized.AsSpan()) => OutcomeUnauthorized,
            var p when p.SequenceEqual(OutcomeOutOfScope.AsSpan()) => OutcomeOutOfScope,
            var p when ErrorCodes.Contains(p.ToString()) => OutcomeError,
            var p when FailureCodes.Contains(p.ToString()) => OutcomeRefused,
            _ => OutcomeOk,
        };
    }

    // Failure codes that mean the agent itself went wrong.
    private static readonly HashSet<string> ErrorCodes = new(StringComparer.Ordinal)
    {
        "agent_failed",
        "invalid_output",
    };

    // The short control results that refuse the work, so a stream subscriber sees them as refusals.
    private static readonly HashSet<string> FailureCodes = new(StringComparer.Ordinal)
    {
        "unknown_agent",
        "unknown_tool",
        "agent_busy",
        "deadline_exceeded",
        "cycle_detected",
        "hop_limit",
        "budget_exhausted",
        "approval_refused",
    };

    /// <summary>
    /// True when an object-shaped result reports a failure — "success": false, the shape every model-facing
    /// tool result is serialized in. An object whose success flag is absent or true reads as a value the
    /// model acted on; a non-JSON object-shaped string reads as no failure.
    /// </summary>
    private static bool ReportsFailure(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only the literal JSON false counts; "success": "false" or 0 reads as no failure.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("success", out var success) &&
                   success.ValueKind == JsonValueKind.False;
        }
        catch (JsonException)
        {
            // Malformed text that merely starts with '{' is treated as a plain successful result.
            return false;
        }
    }

    private static string Write(
        string type,
        AgentEnvelope? envelope,
        string agent,
        string? fallbackTaskId,
        Action<Utf8JsonWriter> writeFields)
    {
        using var stream = new MemoryStream(256);
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteString("type", type);
            // taskId is never null in the payload: envelope, then the caller's fallback, then
            // "unknown".
            writer.WriteString("taskId", envelope?.TaskId ?? fallbackTaskId ?? UnknownTaskId);
            // Root and parent ids are always present as keys, written as null when absent, so
            // subscribers need no missing-key branch.
            WriteNullable(writer, "rootTaskId", envelope?.RootTaskId);
            WriteNullable(writer, "parentTaskId", envelope?.ParentTaskId);
            writer.WriteString("agent", agent);
            // Millisecond UTC stamp in invariant culture, e.g. 2024-01-02T03:04:05.678Z, so the
            // format never follows the host locale.
            writer.WriteString("ts", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            writeFields(writer);
            writer.WriteEndObject();
        }

        // The writer's using block ends first so its buffered bytes are flushed into the stream
        // before ToArray.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }
}
