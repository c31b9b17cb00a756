namespace TalroTix.Agents.Bus;

/// <summary>
/// Publishes an <c>AgentStream</c> notification to an App IDE session's
/// <c>$SYS/agent/stream/{sessionId}</c> topic. A delegation child's execution streams its
/// progress to the PARENT session so the App IDE panel can show the child running
/// (<c>Calrorel_v1_0_DELEGATION</c> Change 7.2). Publishing is fire-and-forget and best-effort:
/// a missing/slow session must never block or fail the delegated execution.
/// </summary>
public interface IAgentStreamPublisher
{
    /// <summary>
    /// Publishes <paramref name="payload"/> (a JSON <c>AgentStream</c> notification) to
    /// <paramref name="topic"/> (broker-composed at runtime). Must not throw into the caller.
    /// </summary>
    void Publish(string topic, string payload);
}
