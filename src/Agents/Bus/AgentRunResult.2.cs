namespace TalroTix.Agents.Bus;

/// <summary>
/// The outcome of one agent run: exactly what one <see cref="TopicRouter.Results"/> message carries.
///
/// A delegating agent turns a non-success result into a failed <c>delegate_to_agent</c> tool call
/// (v1 delegation is synchronous), and relays it otherwise — the reply a caller receives on its own
/// <see cref="TopicRouter.TaskReply"/> is the same contract, so chains need no translation.
/// </summary>
public sealed record AgentRunResult(
    bool Success,
    string Status,
    string? Code,
    string? Message,
    string? Text)
{
    /// <summary>
    /// Success carries no code or message; failures are built through the constructor with a Code
    /// from AgentFailures.
    /// </summary>
    public static AgentRunResult Done(string text) => new(true, "done", null, null, text);
}
