/*
 * Start publishes a run-start stream event and returns the trace, callers add token counts to
 * Usage while the run proceeds, and End publishes one run-end event carrying those counts, a cost
 * looked up by agent name, and elapsed milliseconds. The _ended flag turns every later End into a
 * no-op.
 */
using System.Diagnostics;

namespace TalroTix.Agents.Bus;

/// <summary>
/// One agent task's lifecycle observation target.
///
/// Accumulates usage and publishes the task's single RUN_START/RUN_END stream event pair;
/// ending it more than once publishes nothing further.
/// </summary>
internal sealed class AgentRunTrace
{
    private readonly AgentTaskPublisher _publisher;
    private readonly string _agent;
    private readonly AgentEnvelope _envelope;
    private readonly Func<string, AgentPricing?> _pricing;
    /// <summary>
    /// Captured at construction, which Start performs just before publishing run start, so the
    /// reported duration spans the whole run.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    private bool _ended;

    public AgentTaskUsage Usage { get; } = new();

    /// <summary>
    /// Private so instances come only from Start, which pairs each trace with its run-start event.
    /// </summary>
    private AgentRunTrace(AgentTaskPublisher publisher, string agent, AgentEnvelope envelope, Func<string, AgentPricing?> pricing)
    {
        _publisher = publisher;
        _agent = agent;
        _envelope = envelope;
        _pricing = pricing;
    }

    public static AgentRunTrace Start(AgentTaskPublisher publisher, string agent, AgentEnvelope envelope, Func<string, AgentPricing?> pricing)
    {
        var trace = new AgentRunTrace(publisher, agent, envelope, pricing);
        publisher.Stream(agent, envelope.TaskId, AgentStreamEvents.RunStart(envelope, agent));
        return trace;
    }

    public void End(string status)
    {
        if (_ended)
        {
            return;
        }
        _ended = true;

        // Read once so the event's token counts and its cost come from the same values.
        var tokensIn = Usage.TokensIn;
        var tokensOut = Usage.TokensOut;
        // Cost is null when the lookup returns no pricing; for example 2,000 input tokens at 3 per
        // million with no output price gives 0.006.
        _publisher.Stream(_agent, _envelope.TaskId, AgentStreamEvents.RunEnd(
            _envelope,
            _agent,
            status,
            tokensIn,
            tokensOut,
            _pricing(_agent)?.Cost(tokensIn, tokensOut),
            (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds));
    }
}
