namespace TalroTix.Routes.AI;

/// <summary>
/// An agent runtime could not reach a connector the running agent's definition
/// names: the TYPE LLM connector it runs on, or a badge tool's target. Carries
/// the connector's name so the topic verb can answer the soft connector_missing /
/// connector_unavailable error and the reconcile loop can retry.
/// </summary>
internal sealed class AgentConnectorMissingException : InvalidOperationException
{
    /// <summary>
    /// The connector name is kept apart from the message so callers can retry or report by name
    /// without parsing text.
    /// </summary>
    public AgentConnectorMissingException(string connector, string message) : base(message)
    {
        Connector = connector;
    }

    /// <summary>The missing/unavailable connector's name.</summary>
    public string Connector { get; }
}
