/*
 * Publishes an agent's stream events to the broker in-process under a client id derived from the
 * agent's name, at QoS 0 with retain off; publish failures are logged and swallowed, so they never
 * reach the caller.
 */
using System;
using TalroTix.Station;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// <see cref="IAgentStreamPublisher"/> backed by <c>StationRuntime.SendPublishOfTopic</c>.
/// </summary>
public sealed class MqttAgentStreamPublisher : IAgentStreamPublisher
{
    private readonly string _clientId;

    public MqttAgentStreamPublisher(string agentName)
    {
        _clientId = ClientIdFor(agentName);
    }

    /// <summary>
    /// The id is the sentinel prefix, then "Agent_", then the name: agent "ops" yields the sentinel
    /// followed by "Agent_ops".
    /// </summary>
    internal static string ClientIdFor(string agentName) => Helpers.BrokerMqttClientIds.InternalSentinel + "Agent_" + agentName;

    /// <inheritdoc />
    public void Publish(string topic, string payload)
    {
        try
        {
            StationRuntime.SendPublishOfTopic(topic, payload, _clientId, 0, false);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Failed to publish agent stream event to {Topic}", topic);
        }
    }
}
