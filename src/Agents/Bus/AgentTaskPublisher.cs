using System;
using System.Collections.Concurrent;
using TalroTix.Agents.Runtime;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Produces the task bus's events — status, response, stream and raw relays.
///
/// <para>Each event is published at QoS 0 with <b>retain off</b>: every one of these is an event,
/// up to and including the answer.</para>
///
/// <para>The task lifecycle labels are spelled once, in <see cref="AgentTaskStatus"/>, so every
/// publisher and reader of a task uses the same words on the wire.</para>
/// </summary>
public sealed class AgentTaskPublisher
{
    private readonly Func<string, IAgentStreamPublisher> _publisherFactory;
    private readonly ConcurrentDictionary<string, IAgentStreamPublisher> _publishers;

    public AgentTaskPublisher(Func<string, IAgentStreamPublisher> publisherFactory)
    {
        _publisherFactory = publisherFactory;
        // Agent names are matched ordinally, so names differing only in case get separate stream
        // publishers.
        _publishers = new(StringComparer.Ordinal);
    }

    /// <summary>The agent-side process-wide publisher, one stream publisher per agent.</summary>
    public static AgentTaskPublisher Default { get; } = new(agent => new MqttAgentStreamPublisher(agent));

    /// <summary>
    /// The task's lifecycle. <paramref name="code"/>/<paramref name="message"/> are meaningful for
    /// <c>failed</c>, <c>rejected</c> and <c>truncated</c>, and are otherwise absent.
    ///
    /// <para><c>succeeded</c> is stamped from <see cref="AgentTaskStatus.IsSuccess"/>, so a reader of the
    /// bus reads the verdict straight off the wire instead of recomputing it.</para>
    /// </summary>
    public void Status(string agent, string taskId, string status, string code = null, string message = null)
        => Publish(agent, AgentTopics.Status(agent, taskId), System.Text.Json.JsonSerializer.Serialize(
            new { v = 1, agent, taskId, status, code, message, succeeded = AgentTaskStatus.IsSuccess(status) }));

    /// <summary>
    /// The response always carries succeeded = true; failures are reported through Status, not
    /// Response.
    /// </summary>
    public void Response(string agent, string taskId, string text)
        => Publish(agent, AgentTopics.Response(agent, taskId),
            System.Text.Json.JsonSerializer.Serialize(new { v = 1, agent, taskId, succeeded = true, text }));

    /// <summary>
    /// A stream event, already encoded by <see cref="AgentStreamEvents"/>.
    /// </summary>
    public void Stream(string agent, string taskId, string streamEvent)
        => Publish(agent, AgentTopics.Stream(agent, taskId), streamEvent);

    /// <summary>
    /// An already-encoded payload, at the given topic, published as the agent.
    /// </summary>
    public void Raw(string agent, string topic, string payload)
        => Publish(agent, topic, payload);

    /// <summary>
    /// GetOrAdd may run the factory more than once under a race, but only one publisher per agent
    /// is kept and used.
    /// </summary>
    private void Publish(string agent, string topic, string payload)
        => _publishers.GetOrAdd(agent, _publisherFactory).Publish(topic, payload);
}
