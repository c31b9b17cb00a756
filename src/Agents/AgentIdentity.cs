namespace TalroTix.Agents;

/// <summary>
/// Identity of a running agent.
///
/// - <see cref="AgentName"/>: the agent's readable name.
/// - <see cref="BrokerUser"/>: the agent's MQTT username.
/// </summary>
public sealed record AgentIdentity(string AgentName, string BrokerUser)
{
    /// <summary>
    /// Both parts must be non-blank; a null, empty or whitespace-only name or user throws instead
    /// of producing an identity that cannot be told apart.
    /// </summary>
    public static AgentIdentity Create(string agentName, string brokerUser)
    {
        if (string.IsNullOrWhiteSpace(agentName))
            throw new ArgumentException("Agent name is required.", nameof(agentName));
        if (string.IsNullOrWhiteSpace(brokerUser))
            throw new ArgumentException("Broker user is required.", nameof(brokerUser));
        return new AgentIdentity(agentName, brokerUser);
    }
}
