/*
 * An immutable record carries one task between agents: its ids, the chain of agents it has passed
 * through, the hop limit, the deadline, the shared budget reference and the payload. Root creates
 * the first envelope, which is its own root and has a one-agent path. ForDelegation derives a
 * child envelope for the next agent, and ForHandoff builds on it to also pass a memory handle.
 */
namespace TalroTix.Agents.Bus;

using TalroTix.Agents.Runtime.Middleware;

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
    public const int DefaultMaxHops = 4;

    public IReadOnlyList<AgentContentPart> Parts { get; init; } = [];

    public bool ReadOnly { get; init; }

    public string? MemoryHandle { get; init; }

    /// <summary>
    /// TaskId doubles as RootTaskId, and Path starts with the calling agent, so Path[^1] in
    /// ForDelegation always has an element.
    /// </summary>
    public static AgentEnvelope Root(string agentName, string taskId, string origin, string principal,
        BudgetRef budget, DateTime deadlineUtc, string payload, int maxHops = DefaultMaxHops,
        string? sessionId = null, IReadOnlyList<AgentContentPart>? parts = null)
        => new(TaskId: taskId, RootTaskId: taskId, ParentTaskId: null, Origin: origin,
            Principal: principal, Path: [agentName], MaxHops: maxHops, DeadlineUtc: deadlineUtc,
            Budget: budget, Payload: payload, SessionId: sessionId)
        {
            Parts = parts ?? [],
        };

    /// <summary>
    /// With `with`, the right-hand sides read the sender's record, so ParentTaskId gets the old
    /// TaskId rather than the new Guid. Principal, RootTaskId, MaxHops, Budget and ReadOnly carry
    /// over unchanged. For the deadline, a parent due in 30s with ownTimeout 10s yields now+10s,
    /// while ownTimeout 60s stays at the parent's deadline.
    /// </summary>
    public AgentEnvelope ForDelegation(string targetAgent, string payload, TimeSpan? ownTimeout = null)
        => this with
        {
            TaskId = Guid.NewGuid().ToString("N"),
            ParentTaskId = TaskId,
            Origin = $"agent:{Path[^1]}",
            Path = [.. Path, targetAgent],
            DeadlineUtc = Min(DeadlineUtc, DateTime.UtcNow.Add(ownTimeout ?? DeadlineUtc - DateTime.UtcNow)),
            Payload = payload,
            SessionId = null,
            Parts = [],
            MemoryHandle = null,
        };

    /// <summary>
    /// The sender's SessionId is restored only when a memory handle is passed; otherwise it stays
    /// cleared as in delegation.
    /// </summary>
    public AgentEnvelope ForHandoff(string targetAgent, string payload, string? memoryHandle)
        => ForDelegation(targetAgent, payload) with
        {
            SessionId = memoryHandle == null ? null : SessionId,
            MemoryHandle = memoryHandle,
        };

    private static DateTime Min(DateTime left, DateTime right)
        => left <= right ? left : right;
}
