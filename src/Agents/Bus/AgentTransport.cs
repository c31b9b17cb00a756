using System;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Ollama;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// The outcome of one delegated task — kept as a small value rather than surfaced as a flattened
/// string, so callers can tell a guard denial (<c>unauthorized</c>) and a refusal
/// (<c>refused</c>) apart from an ordinary delegation failure.
/// </summary>
/// <param name="FailureCode">The stable failure code when the task did not finish;
/// null when <see cref="Success"/> is true.</param>
public sealed record AgentTransportResult(bool Success, string? FailureCode, string? Text)
{
    public static AgentTransportResult Answered(string text) => new(Success: true, FailureCode: null, Text: text);

    public static AgentTransportResult Failed(string code, string message) => new(Success: false, FailureCode: code, Text: message);

    /// <summary>The guard's failure — what a transport reports when the guard denies the hop.</summary>
    public static AgentTransportResult Failed(AgentGuardFailure failure) => new(Success: false, FailureCode: failure.Code, Text: failure.Message);
}

/// <summary>
/// The in-process transport: delegation is direct method invocation into another agent's runner,
/// with no broker round-trip.
///
/// <para>Checks registration, capacity and the tree's deadline before the runner is invoked, and
/// publishes the task's request, status, response and hop events on the bus.</para>
/// </summary>
public sealed class LocalAgentTransport : IAgentTransport
{
    private readonly IAgentRunner _runner;
    private readonly Func<string, bool> _isRegistered;
    private readonly AgentConcurrencyLimiter _concurrency;
    private readonly AgentTaskPublisher _publisher;
    private readonly Func<string, AgentPricing?> _pricing;
    private readonly AgentMetrics? _metrics;
    // The connector an agent's name maps to when that connector is gone. Null means "no answer
    // available", and the caller falls back to the plain unknown-agent reason.
    private readonly Func<string, string?>? _missingConnectorOf;

    public LocalAgentTransport(
        IAgentRunner runner,
        Func<string, bool> isRegistered,
        AgentConcurrencyLimiter limiter,
        AgentTaskPublisher? publisher = null,
        Func<string, AgentPricing?>? pricing = null,
        AgentMetrics? metrics = null,
        Func<string, string?>? missingConnectorOf = null)
    {
        _runner = runner;
        _isRegistered = isRegistered;
        _concurrency = limiter;
        _metrics = metrics;
        _missingConnectorOf = missingConnectorOf;
        _publisher = publisher ?? AgentTaskPublisher.Default;
        _pricing = pricing ?? (_ => null);
    }

    /// <inheritdoc />
    public async Task<AgentTransportResult> SendAsync(
        string targetAgent,
        AgentEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetAgent);
        ArgumentNullException.ThrowIfNull(envelope);

        // Registration is checked before capacity, so an unknown agent never consumes or reports
        // on a concurrency slot.
        if (!_isRegistered(targetAgent))
        {
            // When the agent maps to a connector that is missing, say so rather than reporting an
            // unknown name.
            var connector = _missingConnectorOf?.Invoke(targetAgent);
            // A non-null connector name turns an unknown name into "connector_missing"; null falls
            // back to "unknown_agent".
            return connector is not null
                ? AgentTransportResult.Failed("connector_missing", AgentRegistry.ConnectorMissingMessage(targetAgent, connector))
                : AgentTransportResult.Failed("unknown_agent", $"No agent named '{targetAgent}' is registered on this broker.");
        }

        // Agent concurrency — checked here, where the target is known.
        if (!_concurrency.TryReserve(targetAgent, out var slot))
        {
            // A busy refusal publishes a status but no request or hop, since the task never
            // started on the target.
            _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("agent_busy"), "agent_busy",
                $"'{targetAgent}' is at capacity ({_concurrency.Limit(targetAgent)} tasks in flight).");
            return AgentTransportResult.Failed(
                "agent_busy",
                $"'{targetAgent}' is at capacity; try again or answer without it.");
        }

        // Disposing the slot releases the capacity reservation on every exit, including the throw
        // from caller cancellation.
        using (slot)
        {
            // Tree deadline. An expired deadline is failed here, before the model is called.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
            // This check comes after the slot is taken, so an expired deadline still briefly holds
            // capacity. Its return publishes no status.
            if (remaining <= TimeSpan.Zero)
                return AgentTransportResult.Failed(
                    "deadline_exceeded",
                    $"The deadline for task '{envelope.RootTaskId}' has passed.");
            // The linked source fires on either the caller's token or the remaining deadline. The
            // filter on the first OperationCanceledException below tells the two apart.
            deadline.CancelAfter(remaining);

            // The request is published before the hop and the Running status, so a watcher sees
            // what was asked before the task starts.
            _publisher.Raw(targetAgent, AgentTopics.Request(targetAgent, envelope.TaskId), envelope.Payload);
            PublishHop(targetAgent, envelope);

            // Awaited to completion on every path: the run's usage is owned here, and nothing may still
            // be adding to it once the trace ends.
            var trace = AgentRunTrace.Start(_publisher, targetAgent, envelope, _pricing, _metrics);
            _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.Running);
            try
            {
                string answer;
                // The scope is popped as soon as the runner returns, before the trace ends and the
                // response is published.
                using (AgentRunScope.Push(envelope, trace.Usage))
                    answer = await _runner.RunAsync(targetAgent, envelope, deadline.Token).ConfigureAwait(false);

                // The trace is ended before the response and Done status are published, so usage
                // is final before readers see the answer.
                trace.End(AgentTaskStatus.Done);
                _publisher.Response(targetAgent, envelope.TaskId, answer);
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.Done);
                return AgentTransportResult.Answered(answer);
            }
            catch (AgentBudgetExhaustedException e)
            {
                trace.End(AgentTaskStatus.ForFailureCode("budget_exhausted"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("budget_exhausted"), "budget_exhausted", e.Message);
                return AgentTransportResult.Failed("budget_exhausted", e.Message);
            }
            catch (AgentOutputException e)
            {
                // The model's output would not validate against the response contract.
                trace.End(AgentTaskStatus.ForFailureCode("invalid_output"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("invalid_output"), "invalid_output", e.Message);
                return AgentTransportResult.Failed("invalid_output", $"'{targetAgent}' failed: {e.Message}");
            }
            catch (LlmProviderException e)
            {
                // A *typed outcome*, not the "agent_failed" bucket further down — the terminal status
                // is derived from the provider's own code.
                trace.End(AgentTaskStatus.ForFailureCode(e.Code));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode(e.Code), e.Code, e.Message);
                return AgentTransportResult.Failed(e.Code, $"'{targetAgent}' failed: {e.Message}");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation fired, and it wasn't the caller's — so the tree's deadline did.
                trace.End(AgentTaskStatus.ForFailureCode("deadline_exceeded"));
                _publisher.Status(targetAgent, envelope.TaskId,
                    AgentTaskStatus.ForFailureCode("deadline_exceeded"),
                    "deadline_exceeded", "The delegated task ran past the tree's deadline.");
                return AgentTransportResult.Failed(
                    "deadline_exceeded",
                    $"'{targetAgent}' ran past the deadline for task '{envelope.RootTaskId}'.");
            }
            catch (OperationCanceledException)
            {
                // This passes the literal "canceled", which matches AgentTaskStatus.Canceled.
                trace.End("canceled");
                _publisher.Status(targetAgent, envelope.TaskId, "canceled");
                throw; // propagate, so the caller can tell cancel from failure
            }
            catch (Exception e)
            {
                // Any other terminal failure of the delegated task. Returned, not
                // thrown, so the delegating agent keeps a chance to degrade.
                Log.Error(e, "Delegated agent task {Agent}/{TaskId} failed", targetAgent, envelope.TaskId);
                trace.End(AgentTaskStatus.ForFailureCode("agent_failed"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("agent_failed"), "agent_failed", e.Message);
                return AgentTransportResult.Failed("agent_failed", $"'{targetAgent}' failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Announce the hop on the parent's stream — only when the running task is the child's parent.
    /// </summary>
    private void PublishHop(string targetAgent, AgentEnvelope child)
    {
        var running = AgentRunScope.Current;
        // Hops are announced only when the child was issued by the task running in the current
        // scope. Otherwise there is no parent stream to write to.
        if (running is null || !string.Equals(running.TaskId, child.ParentTaskId, StringComparison.Ordinal))
            return;

        // The *innermost* agent on the path is the one running this hop.
        var path = running.Path;
        // The last entry of Path is the innermost agent. This assumes Path is non-empty whenever a
        // run scope exists.
        var agent = path[^1];
        _publisher.Stream(agent, running.TaskId,
            AgentStreamEvents.Hop(running, agent, target: targetAgent, mode: AgentStreamEvents.ModeDelegate,
                childTaskId: child.TaskId));
    }
}
