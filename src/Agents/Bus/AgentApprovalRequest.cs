using System.Globalization;
using System.Text.Json;
using TalroTix.Rules;

namespace TalroTix.Agents.Bus;

/// <summary>
/// The REQUIREMENT a tool carries for one invocation — what the approval gate asks a grant to cover.
///
/// <para>
/// Two shapes, told apart by which field is present: a FAMILY command names a <b>command token</b>
/// and leaves the operation unset; a PROTOCOL tool leaves the token unset and names the
/// <see cref="OperationType"/> it performs plus, for a write, the exact topic. Exactly one of the two
/// is set on a well-formed requirement — <see cref="Command"/> and <see cref="TopicOperation"/> are
/// the only ways to build one.
/// </para>
///
/// <para>
/// The token is a <b>string</b> because the daemon keeps no family enum: <c>mqtt_publish</c> asks for
/// <c>"Publish"</c>. A protocol tool instead asks for an <i>operation</i>, because the operations are
/// the SAME <see cref="OperationType"/>s the gate grades a topic access by — so one value decides
/// "may this write?" for a family command, a typed register write and a native publish alike.
/// </para>
/// </summary>
public sealed record AgentApprovalRequirement(string? CommandToken, OperationType? Operation = null, string? Topic = null)
{
    /// <summary>A family command that must be granted its <paramref name="token"/> with confirm.</summary>
    public static AgentApprovalRequirement Command(string token) => new(token);

    /// <summary>
    /// A protocol write to <paramref name="topic"/>, graded as <paramref name="operation"/> by the
    /// exact gate topic resolved from the native argument — so a clause on
    /// <c>plant/#</c> covers a write to <c>plant/pump1</c>.
    /// </summary>
    public static AgentApprovalRequirement TopicOperation(OperationType operation, string topic) => new(null, operation, topic);

    /// <summary>
    /// Human name in messages and the audit row: the command token when there is one, else the
    /// operation and the topic it applies to.
    /// </summary>
    public override string ToString() => CommandToken ?? $"{Operation} on {Topic}";
}

/// <summary>
/// One locked proposal in the human decision queue.
///
/// <para>
/// ENDPOINT-SOURCED, exactly like a privilege-expansion request and for the same reason — a turn is the
/// UNPROVEN party, and "sit in the queue waiting for a human" is not a substitute for reading the
/// machine-verified envelope. <see cref="Agent"/> is supplied by the caller: a turn must not be able to
/// name whose grant it carries. <see cref="Tool"/> and <see cref="Arguments"/> travel SPLIT, and
/// <see cref="ToJson"/> keeps them as separate fields.
/// </para>
/// </summary>
/// <param name="ApprovalId">The id the daemon derived from the envelope's idempotency key.</param>
/// <param name="Agent">Whose grant the proposal runs under — from the endpoint, never the turn.</param>
/// <param name="Envelope">The machine-verified envelope: task id and the human principal on whose behalf it acts.</param>
/// <param name="Tool">The MCP tool name.</param>
/// <param name="Arguments">The tool's arguments, VERBATIM — the daemon parses none of them.</param>
/// <param name="RequestedAtUtc">When the proposal was queued.</param>
public sealed record AgentApprovalRequest(
    string ApprovalId,
    string Agent,
    AgentEnvelope Envelope,
    string Tool,
    IReadOnlyDictionary<string, object?> Arguments,
    AgentApprovalRequirement Requirement,
    DateTime RequestedAtUtc,
    string? Target = null)
{
    /// <summary>
    /// This is read through the envelope rather than stored separately, so the task id in the queue
    /// JSON always matches the verified envelope and cannot drift from it.
    /// </summary>
    public string TaskId => Envelope.TaskId;

    /// <summary>
    /// This also comes from the envelope. The principal written to the queue is therefore the human
    /// the envelope names, not a value the record's other fields could supply.
    /// </summary>
    public string Principal => Envelope.Principal;

    /// <summary>The envelope's deadline.</summary>
    public DateTime ExpiresAtUtc => Envelope.DeadlineUtc;

    /// <summary>
    /// The JSON the queue carries: the proposal's identity, the tool and its arguments VERBATIM, and
    /// its request and expiry times.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        v = 1,
        approvalId = ApprovalId,
        agent = Agent,
        taskId = TaskId,
        principal = Principal,
        tool = Tool,
        // The exact gate topic resolved from a native argument, else null.
        target = Target,
        arguments = Arguments,
        requestedAtUtc = RequestedAtUtc.ToString("O", CultureInfo.InvariantCulture),
        expiresAtUtc = ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture),
    });
}

/// <summary>
/// The resolution of a queued proposal, published to <c>streamrule.approval.decision.{id}</c>.
///
/// <para>
/// One type for BOTH resolution paths — a human decision and a timeout. A timed-out proposal
/// is NOT approved.
/// </para>
/// </summary>
/// <param name="Approved">Whether the proposal proceeds to dispatch.</param>
/// <param name="State">`approved`, `denied` or `expired` — the queue's resolution vocabulary.</param>
/// <param name="Reason">Why — surfaced verbatim to the chat UI and the audit log.</param>
/// <param name="Approver">The principal (or rule id) that resolved it.</param>
public sealed record AgentApprovalDecision(bool Approved, string State, string? Reason, string? Approver)
{
    /// <summary>A timed-out proposal resolves as not approved, with no approver.</summary>
    public static AgentApprovalDecision Expired(string reason) => new(false, "expired", reason, null);
}
