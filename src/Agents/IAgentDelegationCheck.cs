namespace TalroTix.Agents;

/// <summary>
/// Governs agent-to-agent DELEGATION, the final layer of the platform's
/// delegation model: a delegated <c>AGENT <other> ...</c> call is a command, so the target is
/// command-checked under the DELEGATED subject by the agent's own gate, and only when that
/// admits is the other agent woken. The composition root's adapter implements this over the
/// agent's authority (<see cref="IAgentRunner"/>), the broker's agent-to-agent rule
/// (<c>AllowAgentToAgent</c>, the value-blind allow-list), and the shared token map
/// (<c>DELEGATION_MAP.md</c>) via one pure resolver every layer consults, so they cannot
/// drift. Core keeps this shape so the delegator's runtime never links the broker's agent
/// host; it holds no user session and never asks the trigger's principal.
/// </summary>
public interface IAgentDelegationCheck
{
    /// <summary>
    /// Whether <paramref name="principal"/>'s delegated gate admits the command token
    /// <paramref name="taskId"/> to the agent <paramref name="targetAgent"/>. Returns
    /// <c>true</c> only when every enforcing layer admits: the principal may command the
    /// agent (authority over the target), the target may receive coordination from an AI
    /// principal, and the command token is permitted by the principal's role.
    /// </summary>
    /// <remarks>The delegated principal name carries an <c>agent:</c> prefix (the shape
    /// <c>IAgentQuarantine</c> consults). <c>taskId</c> is the SAFE FORM of the delegated
    /// command (<c>LotCompiler.BuildTaskId</c>: the route label masked at the masked
    /// positions, so a credential-looking operand never enters audit or logs);
    /// implementations resolve the command token from its leading segment(s) and the agent
    /// authority from <paramref name="targetAgent"/> — never from the id. On denial,
    /// <paramref name="denialReason"/> carries a stable code: <c>agent_not_authorized</c>,
    /// <c>agent_not_coordinator_authorized</c>, <c>permission_denied</c>,
    /// <c>agent_unavailable</c> (target quarantined), <c>unknown_command</c>, or
    /// <c>adapter_unavailable</c> (no adapter was supplied).</remarks>
    bool MayDelegate(string principal, string targetAgent, string taskId, out string denialReason);
}
