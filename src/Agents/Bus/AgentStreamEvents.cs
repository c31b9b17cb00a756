using System;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalroTix.Commands;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Builders for the events an agent publishes on its <c>{guid-task}/stream</c> topic.
///
/// <para>There may be any number of subscribers per stream, so nothing about which of them listens is
/// assumed here — the events are ordinary JSON and a subscriber that wants only the summary skips the
/// rest.</para>
///
/// <para><see cref="MemoryWrite"/> carries no payload, only the store and subject it refers to.</para>
///
/// <para><c>envelope</c> is optional for the events that take a fallback task id: the task id is taken
/// from the envelope when one is supplied (rather than passed twice).</para>
/// </summary>
public static class AgentStreamEvents
{
    /// <summary>Schema version, stamped on every event as <c>v</c>.</summary>
    public const int Version = 1;

    /// <summary>
    /// Each of these strings is the "type" field on the wire, so a subscriber that switches on it
    /// breaks if one is renamed.
    /// </summary>
    public const string RunStartType = "run_start";
    public const string DeltaType = "delta";
    public const string ToolCallType = "tool_call";
    public const string ToolResultType = "tool_result";
    public const string HopType = "hop";
    public const string ApprovalType = "approval";
    public const string MemoryWriteType = "memory_write";
    public const string RunEndType = "run_end";

    /// <summary>An approval was just put on hold — the human needs to decide.</summary>
    public const string ApprovalRequested = "requested";
    /// <summary>
    /// These are the values of the "state" field on an approval event. "refused" appears here and
    /// again as OutcomeRefused, and the two are kept as separate constants.
    /// </summary>
    public const string ApprovalApproved = "approved";
    public const string ApprovalRefusedState = "refused";

    /// <summary>The hold exists but no human has decided it within the configured window.</summary>
    public const string ApprovalExpired = "expired";

    /// <summary>
    /// Values OutcomeOf returns for a tool_result event. Readers compare them as exact strings.
    /// </summary>
    public const string OutcomeOk = "ok";
    public const string OutcomeUnauthorized = "unauthorized";
    public const string OutcomeOutOfScope = "out_of_scope";
    public const string OutcomeRefused = "refused";
    public const string OutcomeError = "error";

    /// <summary>
    /// The outcome while an approval is held for a human's decision — neither a success nor,
    /// yet, a refusal.
    /// </summary>
    public const string OutcomePending = "pending";

    /// <summary>A hop issued a child task and waited for its answer.</summary>
    public const string ModeDelegate = "delegate";

    /// <summary>A hop handed the conversation over — the child's answer becomes the answer.</summary>
    public const string ModeHandoff = "handoff";

    /// <summary>
    /// The opening of the request a <c>run_start</c> event may carry — enough to recall what
    /// was asked without retaining the whole of it.
    /// </summary>
    public const int RequestPreviewLength = 200;

    /// <summary>Fallback for an event not tied to a task.</summary>
    private const string UnknownTaskId = "unknown";

    /// <summary>
    /// A brain run started. Carries the origin, the principal, the session (when there is one) and a
    /// preview of the request.
    /// </summary>
    public static string RunStart(AgentEnvelope envelope, string agent)
    {
        // Only RunStart, Hop, Approval and RunEnd reject a null envelope. The per-call events fall
        // back to fallbackTaskId and then to "unknown".
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(RunStartType, envelope, agent, null, w =>
        {
            w.WriteString("origin", envelope.Origin);
            w.WriteString("principal", envelope.Principal);
            if (!string.IsNullOrEmpty(envelope.SessionId))
                w.WriteString("sessionId", envelope.SessionId);
            // The preview is written only when RequestPreview returns non-null, so a blank request
            // leaves the field out instead of writing it empty.
            var preview = RequestPreview(envelope.Payload);
            if (preview != null) w.WriteString("requestPreview", preview);
        });
    }

    /// <summary>
    /// The opening of a request, redacted and capped — or <c>null</c> when there
    /// is nothing to keep.
    /// </summary>
    public static string RequestPreview(string? payload)
    {
        // Whitespace-only counts as nothing to keep, so the caller gets null rather than an empty
        // preview.
        if (string.IsNullOrWhiteSpace(payload)) return null;
        // Redaction runs before truncation, so the cap measures the redacted text, and a clause
        // cut at the boundary has already been redacted.
        var redacted = LotCommandDispatcher.RedactSensitiveWithClauses(payload.Trim());
        // The cap is in UTF-16 chars. A 250-char redacted request becomes its first 200 chars plus
        // "...", 203 in all; exactly 200 chars passes through unchanged.
        return redacted.Length <= RequestPreviewLength
            ? redacted
            : redacted[..RequestPreviewLength] + "...";
    }

    public static string Delta(AgentEnvelope envelope, string agent, string text, string fallbackTaskId = null)
        => Write(DeltaType, envelope, agent, fallbackTaskId, w => w.WriteString("text", text));

    public static string ToolCall(
        AgentEnvelope envelope,
        string agent,
        string tool,
        string argumentsPreview,
        string fallbackTaskId = null)
        => Write(ToolCallType, envelope, agent, fallbackTaskId, w =>
        {
            w.WriteString("tool", tool);
            w.WriteString("argumentsPreview", argumentsPreview);
        });

    public static string ToolResult(
        AgentEnvelope envelope,
        string agent,
        string tool,
        string outcome,
        string preview,
        long latencyMs,
        string fallbackTaskId = null)
        => Write(ToolResultType, envelope, agent, fallbackTaskId, w =>
        {
            w.WriteString("tool", tool);
            w.WriteString("outcome", outcome);
            w.WriteString("preview", preview);
            w.WriteNumber("latencyMs", latencyMs);
        });

    /// <summary>
    /// One agent handing work to another.
    ///
    /// <para>Lands on the <i>parent's</i> stream, because the parent is the one that decided to
    /// hand off. <paramref name="childTaskId"/> is the join with the child's own stream.</para>
    /// </summary>
    public static string Hop(AgentEnvelope envelope, string agent, string target, string mode, string childTaskId)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(HopType, envelope, agent, null, w =>
        {
            w.WriteString("target", target);
            w.WriteString("mode", mode);
            w.WriteString("childTaskId", childTaskId);
        });
    }

    /// <summary>
    /// A host call that required approval, and what came of it.
    /// </summary>
    public static string Approval(AgentEnvelope envelope, string agent, string approvalId, string state, string tool,
        string? target = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Write(ApprovalType, envelope, agent, null, w =>
        {
            w.WriteString("approvalId", approvalId);
            w.WriteString("state", state);
            w.WriteString("tool", tool);
            if (target != null) w.WriteString("target", target);
        });
    }

    /// <summary>
    /// A durable write landed in a store — recorded by <i>reference</i>, so the event
    /// never carries a payload that belongs in the store.
    /// </summary>
    public static string MemoryWrite(
        AgentEnvelope envelope,
        string agent,
        string store,
        string subject,
        string fallbackTaskId = null)
        => Write(MemoryWriteType, envelope, agent, fallbackTaskId, w =>
        {
            w.WriteString("store", store);
            w.WriteString("subject", subject);
        });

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
        return Write(RunEndType, envelope, agent, null, w =>
        {
            w.WriteString("status", status);
            w.WriteNumber("tokensIn", tokensIn);
            w.WriteNumber("tokensOut", tokensOut);
            // A null cost omits the field entirely instead of writing 0, so "unpriced" stays
            // distinguishable from "free".
            if (cost.HasValue) w.WriteNumber("cost", cost.Value);
            w.WriteNumber("latencyMs", latencyMs);
        });
    }

    /// <summary>
    /// Classifies a tool's result text into an outcome vocabulary (<c>ok</c> / <c>unauthorized</c> /
    /// <c>out_of_scope</c> / <c>refused</c> / <c>error</c> / <c>pending</c>), so a view can tell a tool that
    /// refused — an unauthorized call, a scope violation — from one that failed.
    ///
    /// <para>A JSON body reporting <c>{"success":false,...}</c> is an error; an error body of the form
    /// <c>"{failure-code}: {message}"</c> is classified by its code. An unknown code reads as <c>ok</c>.</para>
    /// </summary>
    public static string OutcomeOf(string? resultText)
    {
        // Empty or null result text counts as success; there is nothing to classify.
        if (string.IsNullOrEmpty(resultText)) return OutcomeOk;

        var text = resultText.AsSpan().TrimStart();

        // JSON body — `{"success":false}` for failed queries.
        if (text.Length > 0 && text[0] == '{')
            return ReportsFailure(resultText) ? OutcomeError : OutcomeOk;

        // Error body — "<guard-code>: ..." prefix.
        var colon = text.IndexOf(": ".AsSpan(), StringComparison.Ordinal);
        // A colon at index 0 or no ": " at all means there is no code, so the text reads as ok.
        // For example, "x: y" gives the code "x", which falls to the default.
        if (colon <= 0) return OutcomeOk;

        // The code is matched case-sensitively and without trimming. "Unauthorized: ..." or
        // "unauthorized : ..." would read as ok.
        var code = text[..colon];
        return code switch
        {
            "unauthorized" => OutcomeUnauthorized,
            "unknown_tool" => OutcomeRefused,        // a request that named no known tool
            "invalid_output" => OutcomeError,        // the model could not produce a well-formed answer
            "agent_failed" => OutcomeError,          // an exception the delegating agent caught around a child
            "query_failed" => OutcomeError,          // a query tool reported it could not run
            "out_of_scope" => OutcomeOutOfScope,
            "deadline_exceeded" => OutcomeRefused,   // not won in time — hop_limit's sibling
            "budget_exhausted" => OutcomeRefused,    // not finished in the tokens allowed — deadline_exceeded's sibling
            "approval_pending" => OutcomePending,    // parked for a human's decision
            "hop_limit" => OutcomeRefused,
            "cycle_detected" => OutcomeRefused,
            "unknown_agent" => OutcomeRefused,
            "query_refused" => OutcomeRefused,
            "approval_refused" => OutcomeRefused,
            "agent_busy" => OutcomeRefused,
            _ => OutcomeOk,
        };
    }

    /// <summary>True when the JSON body carries <c>"success":false</c>.</summary>
    private static bool ReportsFailure(string json)
    {
        try
        {
            // The full original string is parsed, not the trimmed span. JsonDocument tolerates
            // leading whitespace, so the two agree.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("success", out var success)
                && success.ValueKind == JsonValueKind.False;
        }
        catch (JsonException)
        {
            // A body that starts with '{' but does not parse is treated as a successful plain-text
            // result, not an error.
            return false;   // not actually JSON
        }
    }

    private static string Write(
        string type,
        AgentEnvelope envelope,
        string agent,
        string fallbackTaskId,
        Action<Utf8JsonWriter> writeFields)
    {
        // 256 bytes is only the starting size. ArrayBufferWriter grows as needed, so a longer
        // event still serialises whole.
        var buffer = new ArrayBufferWriter<byte>(256);

        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteNumber("v", Version);
            w.WriteString("type", type);
            // Task id priority is envelope, then the caller's fallback, then "unknown", so every
            // event carries a non-null taskId.
            w.WriteString("taskId", envelope?.TaskId ?? fallbackTaskId ?? UnknownTaskId);
            // rootTaskId and parentTaskId are always present, as JSON null when absent, so readers
            // can rely on the keys existing.
            WriteNullable(w, "rootTaskId", envelope?.RootTaskId);
            WriteNullable(w, "parentTaskId", envelope?.ParentTaskId);
            w.WriteString("agent", agent);
            // Milliseconds and the literal 'Z' with invariant culture keep the timestamp format
            // fixed regardless of the host's locale.
            w.WriteString("ts", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));

            // Event-specific fields come after the common header. A writeFields that reused a
            // header name would emit a duplicate key.
            writeFields(w);

            w.WriteEndObject();
        }

        // The writer must be disposed, which flushes it, before WrittenSpan is read; otherwise the
        // tail of the JSON could be missing.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, string value)
    {
        if (value == null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }
}
