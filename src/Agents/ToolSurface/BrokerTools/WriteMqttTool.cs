using System.Text.Json;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Definition;
using TalroTix.Rules;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// <c>write_mqtt</c>: publish one retained-or-not message.
///
/// Publishing runs as the agent's own client id, after every principal's write permission is
/// checked. Wildcards are refused: an agent publishes concrete topics.
/// </summary>
internal static class WriteMqttTool
{
    public const string Name = "write_mqtt";

    public static AIFunction Create(AgentToolGrant live, string principal, BrokerToolServices services)
    {
        // The client id is derived from the agent name, so an unnamed agent fails when the tool is
        // built, not when it publishes.
        if (string.IsNullOrWhiteSpace(services.AgentName))
        {
            throw new ArgumentException(
                "write_mqtt publishes as the agent's own client id; pass BrokerToolServices naming the agent.",
                nameof(services));
        }

        var clientId = MqttAgentStreamPublisher.ClientIdFor(services.AgentName);
        return AgentToolSurface.CreateFunction(
            (
                [System.ComponentModel.Description("Concrete topic to publish to (no wildcards). It must lie inside the granted topics.")]
                string topic,
                [System.ComponentModel.Description("Message payload: text, or a JSON value.")]
                JsonElement? payload = null,
                [System.ComponentModel.Description("Retain the message on the broker. Default false.")]
                bool retain = false
            ) => Publish(topic, AgentToolSurface.TextOf(payload) ?? string.Empty, retain, principal, clientId, services),
            Name,
            "Publish one MQTT message. Granted topics: " + string.Join(", ", live.Topics) + ".",
            live,
            scopeArgument: "topic",
            propertyKey: "calrorel.acl_checked",
            true);
    }

    static string Publish(string topic, string payload, bool retain, string principal, string clientId, BrokerToolServices services)
    {
        // Empty topics and any '+' or '#' are refused before permissions are checked, since an
        // MQTT publish needs a concrete topic.
        if (string.IsNullOrEmpty(topic) || topic.AsSpan().IndexOfAny(['+', '#']) >= 0)
        {
            return AgentToolSurface.Outcome(false, $"'{topic}' is not a topic to publish to: wildcards are for reading.");
        }

        // Refused before the grant is consulted: a grant for this topic must not turn the tool
        // into an agent-bus writer, because the bus is spoken only through delegation.
        if (AgentTopics.IsAgentBusTopic(topic))
        {
            return AgentToolSurface.Refusal(
                "out_of_scope",
                $"'{topic}' is on the agent bus: agents are reached through delegation, not by publishing to it.");
        }

        // $SYS topics are checked as broker publishes; every other topic is a plain publish.
        var operation = OperationType.Publish;
        // The check is ordinal and on the bare prefix, so "$SYSTEM/x" is also treated as a broker
        // publish.
        if (topic.StartsWith("$SYS", StringComparison.Ordinal)) operation = OperationType.PublishSys;

        // Every principal must be allowed; the first denial returns and names that user.
        foreach (var user in AgentToolSurface.Principals(principal))
        {
            if (!services.TopicPermission(user, operation, topic))
            {
                return AgentToolSurface.Refusal(
                    "unauthorized",
                    $"Permission denied: user '{user}' may not publish to '{topic}'.");
            }
        }

        try
        {
            services.Publish(topic, payload, clientId, retain);
            return AgentToolSurface.Outcome(true, $"Published to '{topic}'.");
        }
        catch (Exception exception)
        {
            return AgentToolSurface.Outcome(false, $"Publishing to '{topic}' failed: {exception.Message}");
        }
    }
}
