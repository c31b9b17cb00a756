using System.Text.Json;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// The run paused on tool calls that wait for an operator's approval. Carries the serialized
/// session to resume from, the parked calls, and the text the model produced before the pause.
/// </summary>
public sealed class AgentSuspendedException : Exception
{
    public AgentSuspendedException(JsonElement state, IReadOnlyList<AgentDeferredCall> deferred, string text)
        : base("The agent run is waiting for approval.")
    {
        State = state;
        Deferred = deferred ?? Array.Empty<AgentDeferredCall>();
        Text = text ?? string.Empty;
    }

    /// <summary>The serialized agent session to resume on.</summary>
    public JsonElement State { get; }

    /// <summary>The tool calls parked behind approval.</summary>
    public IReadOnlyList<AgentDeferredCall> Deferred { get; }

    /// <summary>Text produced before the pause.</summary>
    public string Text { get; }
}

/// <summary>The run ended by handing the conversation over to another agent.</summary>
public sealed class AgentHandoffException : Exception
{
    public AgentHandoffException(AgentHandoff handoff, string text)
        : base($"The agent handed the task off to '{handoff?.Target}'.")
    {
        Handoff = handoff ?? throw new ArgumentNullException(nameof(handoff));
        Text = text ?? string.Empty;
    }

    /// <summary>The agent to continue and the child envelope it continues with.</summary>
    public AgentHandoff Handoff { get; }

    /// <summary>Text produced before the handoff.</summary>
    public string Text { get; }
}

/// <summary>No agent of that name is registered (or it has no built pipeline).</summary>
public sealed class UnknownAgentException : Exception
{
    public UnknownAgentException(string agentName)
        : base($"Agent '{agentName}' is not registered.")
    {
        AgentName = agentName;
    }

    public string AgentName { get; }
}

/// <summary>The LLM connector's API key could not be had (unset, or its ENV:/SECRET: reference
/// resolves to nothing).</summary>
public sealed class ApiKeyUnavailableException : Exception
{
    public ApiKeyUnavailableException(string message)
        : base(message)
    {
    }
}
