namespace TalroTix.Agents.Bus;

using Serilog;
using TalroTix.Station;

// Publishes through the broker's own embedded MQTT service, using a dedicated clientID of
// the form JaneRoeAgent_<name>.
public sealed class MqttAgentStreamPublisher : IAgentStreamPublisher
{
    private readonly string clientId;

    public MqttAgentStreamPublisher(string agentName)
    {
        clientId = ClientIdFor(agentName);
    }

    internal static string ClientIdFor(string agentName) => "JaneRoeAgent_" + agentName;

    public void Publish(string topic, string payload)
    {
        try
        {
            // QoS 0 with no retain: a subscriber that connects late never sees earlier events.
            StationRuntime.SendPublishOfTopic(topic, payload, clientId, qos: 0, retain: false);
        }
        catch (Exception ex)
        {
            // Publish failures are logged and swallowed so the stream never interrupts the agent
            // run.
            Log.Warning(ex, "Failed to publish agent stream event to {Topic}", topic);
        }
    }
}
