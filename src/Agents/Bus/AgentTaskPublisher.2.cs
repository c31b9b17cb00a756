namespace TalroTix.Agents.Bus;

using System.Collections.Concurrent;
using System.Text.Json;

// Publishes an agent's task lifecycle on the Agent Bus. One publisher per agent name is cached
// for the broker's lifetime, since every agent uses a distinct MQTT clientID
// (JaneRoeAgent_<name>).
public sealed class AgentTaskPublisher
{
    private readonly ConcurrentDictionary<string, IAgentStreamPublisher> _publishers = new(StringComparer.Ordinal);
    private readonly Func<string, IAgentStreamPublisher> _publisherFactory;

    public AgentTaskPublisher(Func<string, IAgentStreamPublisher> publisherFactory)
    {
        _publisherFactory = publisherFactory;
    }

    /// <summary>
    /// Shared instance for callers that supply no publisher; its cache lives as long as the
    /// process.
    /// </summary>
    public static AgentTaskPublisher Default { get; } = new(static agent => new MqttAgentStreamPublisher(agent));

    // Status envelope shape: v=1, agent, taskId, status, code, message, success.
    public void Status(string agent, string taskId, string status, string? code = null, string? message = null)
    {
        var envelope = new
        {
            v = AgentStreamEvents.Version,
            agent,
            taskId,
            status,
            code,
            message,
            success = AgentTaskStatus.IsSuccess(status),
        };

        Publish(agent, AgentTopics.Status(agent, taskId), JsonSerializer.Serialize(envelope));
    }

    public void Response(string agent, string taskId, string text)
    {
        var envelope = new
        {
            v = AgentStreamEvents.Version,
            agent,
            taskId,
            success = true,
            text,
        };

        Publish(agent, AgentTopics.Response(agent, taskId), JsonSerializer.Serialize(envelope));
    }

    public void Stream(string agent, string taskId, string streamEvent)
    {
        Publish(agent, AgentTopics.Stream(agent, taskId), streamEvent);
    }

    /// <summary>A payload published verbatim on the given topic, such as a task's /request.</summary>
    public void Raw(string agent, string topic, string payload)
    {
        Publish(agent, topic, payload);
    }

    private void Publish(string agent, string topic, string payload)
    {
        // The factory runs at most once per cached name in steady state, though concurrent first
        // calls may each build one and only one is kept.
        _publishers.GetOrAdd(agent, _publisherFactory).Publish(topic, payload);
    }
}
