/*
 * Tests AgentDispatcher with a fake runner whose behaviour depends on the envelope payload, and a
 * capture publisher that records every status message. One test runs three tasks in order. A
 * blocked task shows that a second request with the same task id is turned away as agent_busy
 * while the first is still running. An expired task shows the runner is never called, and a
 * failing runner shows the LLM error code reaches both the result and the status topic.
 */
using System.Collections.Concurrent;
using TalroTix.Agents;
using TalroTix.Agents.Bus;
using TalroTix.Agents.Runtime.Middleware;
using TalroTix.Agents.Runtime.Ollama;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>The dispatcher's admission and failure branches, with a runner that stands in for the LLM turn.</summary>
public class AgentDispatcherTests
{
    /// <summary>
    /// Forwards each run to the supplied delegate, ignoring the agent name and the cancellation
    /// token.
    /// </summary>
    private sealed class Runner(Func<AgentEnvelope, Task<string>> run) : IAgentRunner
    {
        public Task<string> RunAsync(string agentName, AgentEnvelope envelope, CancellationToken cancellationToken) => run(envelope);
    }

    private sealed class Capture(ConcurrentQueue<(string Topic, string Payload)> sink) : IAgentStreamPublisher
    {
        public void Publish(string topic, string payload) => sink.Enqueue((topic, payload));
    }

    /// <summary>
    /// Builds a root envelope for agent "a" whose token budget and deadline share one deadline, one
    /// minute ahead unless left is given; a negative left makes it already past.
    /// </summary>
    private static AgentEnvelope Envelope(string taskId, string payload, TimeSpan? left = null)
    {
        var deadline = DateTime.UtcNow + (left ?? TimeSpan.FromMinutes(1));
        return AgentEnvelope.Root("a", taskId, "test", "root", BudgetRef.ForTree(10_000, deadline), deadline, payload);
    }

    [Fact]
    public async Task DuplicateTaskIsBusy_ExpiredTaskNeverRuns_AndARunnerFailureKeepsItsCode()
    {
        // The runner awaits this source for a "block" payload, so task t1 stays in flight until
        // SetResult is called.
        var gate = new TaskCompletionSource<string>();
        var ran = new ConcurrentQueue<string>();
        var published = new ConcurrentQueue<(string Topic, string Payload)>();
        var dispatcher = new AgentDispatcher(new Runner(async e =>
            {
                ran.Enqueue(e.TaskId);
                return e.Payload switch
                {
                    "block" => await gate.Task,
                    "fail" => throw new LlmProviderException("llm_unreachable", "The LLM server is down."),
                    _ => "ok",
                };
            }),
            new AgentConcurrencyLimiter(4), new AgentTaskPublisher(_ => new Capture(published)));

        // Deliberately not awaited: t1 must still be running when the duplicate arrives.
        var first = dispatcher.RunAsync("a", Envelope("t1", "block"));
        var duplicate = await dispatcher.RunAsync("a", Envelope("t1", "again"));
        Assert.Equal(("agent_busy", false), (duplicate.Code, duplicate.Success));
        gate.SetResult("answered");
        // The first run ends with the gate's value, so the refused duplicate did not disturb it.
        Assert.Equal(AgentRunResult.Done("answered"), await first);

        var expired = await dispatcher.RunAsync("a", Envelope("t2", "x", TimeSpan.FromSeconds(-1)));
        Assert.Equal("deadline_exceeded", expired.Code);
        // ran holds every task id the runner was given, so t2's absence shows the deadline is
        // checked before the runner is called.
        Assert.DoesNotContain("t2", ran);

        var failed = await dispatcher.RunAsync("a", Envelope("t3", "fail"));
        Assert.Equal(("llm_unreachable", false), (failed.Code, failed.Success));
        // The failure code must also appear on t3's status topic, not only in the returned result.
        Assert.Contains(published, p => p.Topic == AgentTopics.Status("a", "t3") && p.Payload.Contains("llm_unreachable"));
    }
}
