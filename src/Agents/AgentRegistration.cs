using TalroTix.Agents.Bus;
using Microsoft.Agents.AI;

namespace TalroTix.Agents;

/// <summary>
/// An agent as the runtime hosts it.
/// </summary>
/// <param name="Name">The agent's readable name.</param>
/// <param name="Identity">The agent's identity.</param>
/// <param name="Provider">
/// How to talk to the model that powers this agent.
/// </param>
/// <param name="Card">What the agent claims it is able to do.</param>
/// <param name="Build">
/// Builds the agent with the given cards in scope to delegate to.
/// </param>
/// <param name="Pricing">
/// What one run of this agent costs; null when not given.
/// </param>
public sealed record AgentRegistration(
    string Name,
    AgentIdentity Identity,
    Runtime.AgentProviderConfig Provider,
    AgentCard Card,
    Definition.AgentDefinition Definition,
    Func<IReadOnlyList<AgentCard>, AIAgent> Build,
    AgentPricing? Pricing = null)
{
    /// <summary>
    /// What the agent's answers are.
    /// </summary>
    public Definition.AgentOutputSchema Output { get; init; }

    /// <summary>
    /// Called on demand rather than stored, so readers always see the current version number.
    /// </summary>
    public Func<long> ToolsVersion { get; init; }
}
