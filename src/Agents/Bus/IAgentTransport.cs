namespace TalroTix.Agents.Bus;

/// <summary>
/// The cross-node agent-bus seam (ADR-013 Wave D). <see cref="AgentBus"/> routes a call to an
/// agent hosted on ANOTHER node by handing the envelope here; the transport (broker
/// composition, behind ADR-012 clustering) carries it SOURCE-AGNOSTIC by destination NODE,
/// never by connector or settings (the peer identity and the peer's advertised endpoint come
/// from cluster role-discovery), and relays the remote node's response back.
/// </summary>
/// <remarks>
/// Core has no transport; <see cref="AgentEnvelope.Kind"/> carries only the <c>Local</c> /
/// <c>Forward</c> DECISION and never the node. Without a registered transport a non-local
/// call is rejected: there is no routing fallback (<see cref="AgentBus"/>).
/// </remarks>
public interface IAgentTransport
{
    /// <summary>
    /// Delivers <paramref name="envelope"/> to agent <paramref name="targetAgent"/> and
    /// awaits its response. Never blocks a synchronous caller: everything is awaited.
    /// </summary>
    Task<AgentTransportResult> SendAsync(
        string targetAgent,
        AgentEnvelope envelope,
        CancellationToken cancellationToken = default);
}
