using TalroTix.Agents.Runtime.Middleware;

namespace TalroTix.Agents.Bus;

/// <summary>
/// One delegation (or one external hop): the task, who asked, and what is left of its authority.
///
/// A child task is a new envelope derived from its parent by <see cref="ForDelegation"/> — it never
/// inherits the parent's payload, session or parts, and its deadline and budget are checked against what
/// the parent has left, so the span of authority only ever narrows.
/// </summary>
/// <param name="TaskId">Unique per delegation. Replies are addressed to <c>agent/task/{agent}/reply/{TaskId}</c>.</param>
/// <param name="RootTaskId">The task that started the chain; constant across hops.</param>
/// <param name="ParentTaskId">The task this one was delegated from; null for a root task.</param>
/// <param name="Origin">Who created the root task: <c>user:{id}</c>, <c>trigger:{id}</c>, this agent's own name.</param>
/// <param name="Principal">On whose authority every call in the chain runs. Carried, never chosen downstream.</param>
/// <param name="Path">Agents already on this chain, caller first; this envelope was delegated to the last entry's target.</param>
/// <param name="MaxHops">Path length at which delegation is refused.</param>
/// <param name="DeadlineUtc">Absolute; a task that passes it fails with <see cref="AgentFailures.DeadlineExceeded"/>.</param>
/// <param name="Budget">Shared by the root task and every delegation beneath it.</param>
/// <param name="Payload">The message handed to this agent.</param>
/// <param name="SessionId">Conversation session this task runs in; not passed on to delegated children.</param>
public sealed record AgentEnvelope(
    string TaskId,
    string RootTaskId,
    string? ParentTaskId,
    string Origin,
    string Principal,
    IReadOnlyList<string> Path,
    int MaxHops,
    DateTime DeadlineUtc,
    BudgetRef Budget,
    string Payload,
    string? SessionId = null)
{
    /// <summary>Guardrail v1: short delegation chains. Exposures are stopped well before they compound.</summary>
    public const int DefaultMaxHops = 4;

    /// <summary>
    /// One message part of a part-shaped task. Only present when the task came in as CloudEvents
    /// <c>part.*</c> events; plain text tasks have none.
    /// </summary>
    public IReadOnlyList<AgentContentPart> Parts { get; init; } = Array.Empty<AgentContentPart>();

    /// <summary>
    /// A question, not a command (<c>cloudevents.mqtt.v2.part.readOnly</c>): the agent must answer
    /// without writing anything. Enforced as a tool firewall ahead of the model — the same
    /// structural control delegation scoping uses, not a prompt the model could talk past.
    /// </summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    /// Starts a chain: TaskId doubles as RootTaskId, there is no parent, and Path holds only this
    /// agent, so a root task has already used one of its MaxHops. Null parts become an empty list,
    /// so Parts is never null.
    /// </summary>
    public static AgentEnvelope Root(string agentName, string taskId, string origin, string principal,
        BudgetRef budget, DateTime deadlineUtc, string payload, int maxHops = DefaultMaxHops,
        string? sessionId = null, IReadOnlyList<AgentContentPart>? parts = null)
        => new(taskId, taskId, null, origin, principal, [agentName], maxHops, deadlineUtc, budget, payload, sessionId)
        {
            Parts = parts ?? Array.Empty<AgentContentPart>(),
        };

    /// <summary>
    /// A new task for <paramref name="targetAgent"/>, delegated from this one. The child's deadline
    /// is the tighter of the parent's and <c>now + ownTimeout</c>; its budget is the same object.
    /// </summary>
    public AgentEnvelope ForDelegation(string targetAgent, string payload, TimeSpan? ownTimeout = null)
        => this with
        {
            TaskId = Guid.NewGuid().ToString("N"),
            ParentTaskId = TaskId,
            Origin = $"agent:{Path[^1]}",
            Path = [.. Path, targetAgent],
            DeadlineUtc = ownTimeout is { } timeout
                ? Min(DeadlineUtc, DateTime.UtcNow.Add(timeout))
                : DeadlineUtc,
            Payload = payload,
            // Per task, not per conversation chain: an inbound task's session narrates only the
            // decisions this agent made about that task. Inheriting it down a delegation would let
            // every downstream agent append into one session concurrently and interleave.
            SessionId = null,
            // Parts are this task's input; a delegated child is a new question with its own payload.
            Parts = [],
        };

    /// <summary>
    /// Ties keep the parent's deadline; either choice is equal, so a child deadline is never later
    /// than its parent's.
    /// </summary>
    private static DateTime Min(DateTime left, DateTime right) => left <= right ? left : right;
}
