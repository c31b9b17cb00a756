using TalroTix.Agents.Bus;

namespace TalroTix.Agents;

/// <summary>
/// Core-side seam for executing a turn of an agent the project registry defines.
/// Core holds the dispatcher, the probe-to-agent wiring, the bus-call environment, and
/// the <c>RECEIVE</c> event; the per-turn execution -- the registered stage-1 controlled
/// handler or the NodeHost Python agent host, the C2 default turn limit, the C3 session
/// start/resume -- is broker composition (it needs the controlled handler registry, the
/// Python host, and the session store, none of which Core links). The broker supplies the
/// implementation in the composition root and overrides
/// <c>TalroTix.Routes.Base.RouteDispatcher.CreateAgentRunner()</c> with it.
/// </summary>
public interface IAgentRunner
{
    /// <summary>
    /// Returns the turn's result text; the broker's composition root supplies the body because Core
    /// does not link the handler registry, Python host or session store.
    /// </summary>
    Task<string> RunAsync(string agentName, AgentEnvelope envelope, CancellationToken cancellationToken);
}
