/*
 * Defines agent bus seams: approval-decision outcomes, a topic and payload stream publisher, and
 * an asynchronous transport that sends an envelope to a named agent.
 */
namespace TalroTix.Agents.Bus;

public enum AgentApprovalDecideOutcome
{
    Dispatched,
    UnknownApproval,
    ApproverNotPermitted,
}

public interface IAgentStreamPublisher
{
    void Publish(string topic, string payload);
}

public interface IAgentTransport
{
    Task<AgentTransportResult> SendAsync(string targetAgent, AgentEnvelope envelope, CancellationToken cancellationToken = default);
}
