namespace TalroTix.Agents.Bus;

using Serilog;
using TalroTix.Agents.Runtime.Ollama;

/// <summary>
/// The intra-broker transport: an exchange that stays inside the broker process because the target agent is
/// served here. Publishes the task on its task topics (the "what is running" stream), runs the target's
/// model turn, and returns its reply as the calling tool's result.
/// </summary>
public sealed class LocalAgentTransport : IAgentTransport
{
    private readonly IAgentRunner _runner;
    private readonly Func<string, bool> _isRegistered;
    private readonly AgentConcurrencyLimiter _limiter;
    private readonly AgentTaskPublisher _publisher;
    private readonly Func<string, AgentPricing?> _pricing;

    public LocalAgentTransport(
        IAgentRunner runner,
        Func<string, bool> isRegistered,
        AgentConcurrencyLimiter limiter,
        AgentTaskPublisher? publisher = null,
        Func<string, AgentPricing?>? pricing = null)
    {
        _runner = runner;
        _isRegistered = isRegistered;
        _limiter = limiter;
        _publisher = publisher ?? AgentTaskPublisher.Default;
        // Without pricing every agent is unpriced, so run_end events carry no cost.
        _pricing = pricing ?? (_ => null);
    }

    public async Task<AgentTransportResult> SendAsync(
        string targetAgent,
        AgentEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetAgent);
        ArgumentNullException.ThrowIfNull(envelope);

        if (!_isRegistered(targetAgent))
        {
            // Unknown targets are refused before any reservation or publish, so nothing appears on
            // the bus for them.
            return AgentTransportResult.Failed("unknown_agent", $"No agent named '{targetAgent}' is registered on this broker.");
        }

        if (!_limiter.TryReserve(targetAgent, out var reservation))
        {
            _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("agent_busy"),
                "agent_busy", $"'{targetAgent}' is at capacity ({_limiter.Limit(targetAgent)} tasks in flight).");
            return AgentTransportResult.Failed("agent_busy", $"'{targetAgent}' is at capacity; try again or answer without it.");
        }

        // The reservation is released on every exit, including the deadline-passed return and a
        // rethrown cancel.
        using (reservation)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The tree's expiry is absolute: a child never gets a fresh timer, so a hop cannot outlive the
            // deadline its root was issued — and a deadline already behind the clock means there is no work
            // left to hand this target at all.
            var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return AgentTransportResult.Failed("deadline_exceeded", $"The deadline for task '{envelope.RootTaskId}' has passed.");
            }

            deadline.CancelAfter(remaining);

            // The per-task topics: /request carries the payload, /response the model's reply, /status
            // the lifecycle. The run trace is ended before the response and the final status are published.
            _publisher.Raw(targetAgent, AgentTopics.Request(targetAgent, envelope.TaskId), envelope.Payload);

            // A child task names the task that issued it, so this IS a delegation hop. Published on the
            // PARENT's stream topic — never the child's: the edge belongs to the task that crossed it, and
            // a drill-down from the parent's row looks under its own /stream.
            PublishHop(targetAgent, envelope);

            var run = AgentRunTrace.Start(_publisher, targetAgent, envelope, _pricing);

            _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.Running);

            try
            {
                string answer;
                // The scope is popped before run.End, so a nested hop published during the run
                // sees this task as its parent.
                using (AgentRunScope.Push(envelope, run.Usage))
                {
                    answer = await _runner.RunAsync(targetAgent, envelope, deadline.Token).ConfigureAwait(false);
                }

                run.End(AgentTaskStatus.Done);
                _publisher.Response(targetAgent, envelope.TaskId, answer);
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.Done);
                return AgentTransportResult.Answered(answer);
            }
            catch (AgentBudgetExhaustedException exhausted)
            {
                run.End(AgentTaskStatus.ForFailureCode("budget_exhausted"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("budget_exhausted"),
                    "budget_exhausted", exhausted.Message);
                return AgentTransportResult.Failed("budget_exhausted", exhausted.Message);
            }
            catch (LlmProviderException providerFailure)
            {
                // The model's own failure, on BOTH bus edges: /status carries the provider code, and the
                // parent's reply says which agent failed and why. Narrowed ABOVE the generic arm below,
                // which would otherwise turn every provider error into a generic agent_failed.
                run.End(AgentTaskStatus.ForFailureCode(providerFailure.Code));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode(providerFailure.Code),
                    providerFailure.Code, providerFailure.Message);
                return AgentTransportResult.Failed(providerFailure.Code, $"'{targetAgent}' failed: {providerFailure.Message}");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the linked deadline lapses on its own: the caller's token is checked first.
                run.End(AgentTaskStatus.ForFailureCode("deadline_exceeded"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("deadline_exceeded"),
                    "deadline_exceeded", "The delegated task ran past the tree's deadline.");
                return AgentTransportResult.Failed("deadline_exceeded", $"'{targetAgent}' ran past the deadline for task '{envelope.RootTaskId}'.");
            }
            catch (OperationCanceledException)
            {
                run.End("canceled");
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.Canceled);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Delegated agent task {Agent}/{TaskId} failed", targetAgent, envelope.TaskId);
                run.End(AgentTaskStatus.ForFailureCode("agent_failed"));
                _publisher.Status(targetAgent, envelope.TaskId, AgentTaskStatus.ForFailureCode("agent_failed"),
                    "agent_failed", ex.Message);
                return AgentTransportResult.Failed("agent_failed", $"'{targetAgent}' failed: {ex.Message}");
            }
        }
    }

    // Publishes the boundary crossing on the parent's stream. The match is the delegation shape — a child's
    // ParentTaskId is the task that issued it — and the hop is attributed to the last agent on the parent's path.
    private void PublishHop(string targetAgent, AgentEnvelope child)
    {
        var parent = AgentRunScope.Current;
        // Only a direct child of the running task produces a hop; top-level sends and unrelated
        // envelopes publish nothing.
        if (parent is null || !string.Equals(parent.TaskId, child.ParentTaskId, StringComparison.Ordinal))
        {
            return;
        }

        // Assumes the parent's path is non-empty; an empty path throws here.
        var source = parent.Path[^1];
        _publisher.Stream(source, parent.TaskId,
            AgentStreamEvents.Hop(parent, source, targetAgent, AgentStreamEvents.ModeDelegate, child.TaskId));
    }
}
