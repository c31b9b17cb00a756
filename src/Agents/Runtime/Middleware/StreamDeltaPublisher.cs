using TalroTix.Agents.Bus;
using Microsoft.Extensions.AI;
using Serilog;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Fans model output onto the task's stream topic as it is generated, without changing what the
/// caller receives.
/// </summary>
public sealed class StreamDeltaPublisher : DelegatingChatClient
{
    private IAgentStreamPublisher _publisher;

    private string _agentName;

    public StreamDeltaPublisher(IChatClient inner, IAgentStreamPublisher publisher, string agentName)
        : base(inner)
    {
        _publisher = publisher;
        _agentName = agentName;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Capture once, because this generator body can resume on a different thread than the one
        // that started it, and AgentRunScope is async-local.
        AgentEnvelope envelope = AgentRunScope.Current;

        await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            // Outside a task there is no topic to publish to, and empty updates such as usage or
            // finish markers carry no text.
            if (envelope != null && !string.IsNullOrEmpty(update.Text))
            {
                Publish(envelope, update.Text);
            }

            // Each update is passed on unchanged after publishing, so the caller's stream is the
            // same as the inner client's.
            yield return update;
        }
    }

    private void Publish(AgentEnvelope envelope, string text)
    {
        try
        {
            // Publishing is synchronous and inline, so a slow publisher delays every update sent
            // to the caller.
            _publisher.Publish(AgentTopics.Stream(_agentName, envelope.TaskId), AgentStreamEvents.Delta(envelope, _agentName, text, null));
        }
        catch (Exception exception)
        {
            // Streaming is observability, not the result: a dropped delta must never fail the run.
            Log.Warning(exception, "Failed to publish an agent response delta");
        }
    }
}
