/*
 * Pairs an agent name with its broker user, and checks both in a factory before building the
 * record.
 */
using System;

namespace TalroTix.Agents;

public sealed record AgentIdentity(string AgentName, string BrokerUser)
{
    /// <summary>
    /// The positional constructor checks nothing; only Create rejects null, empty or
    /// whitespace-only values, so "  " throws ArgumentException.
    /// </summary>
    public static AgentIdentity Create(string agentName, string brokerUser)
    {
        if (string.IsNullOrWhiteSpace(agentName)) throw new ArgumentException("Agent name is required.", nameof(agentName));
        if (string.IsNullOrWhiteSpace(brokerUser)) throw new ArgumentException("Broker user is required.", nameof(brokerUser));
        return new AgentIdentity(agentName, brokerUser);
    }
}
