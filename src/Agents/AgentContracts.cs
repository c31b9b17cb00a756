/*
 * Declares two agent seams: a delegation check that returns a denial reason through an out
 * parameter, and a runner that returns text.
 */
using TalroTix.Agents.Bus;

namespace TalroTix.Agents;

public interface IAgentDelegationCheck
{
    bool MayDelegate(string principal, string targetAgent, string taskId, out string? denialReason);
}

public interface IAgentRunner
{
    Task<string> RunAsync(string agentName, AgentEnvelope envelope, CancellationToken cancellationToken);
}
