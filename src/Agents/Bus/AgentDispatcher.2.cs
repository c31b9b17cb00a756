using System.Collections.Concurrent;
using System.Text.Json;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Runtime.Ollama;
using TalroTix.Agents.State;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Runs agent tasks - fire-and-forget from MQTT, or awaited in-process - bounded by a per-agent
/// concurrency limit, and reports status on the agent's <c>.status</c> topic. Authority over
/// the platform itself (cancel any task, any call) lives upstream in <c>AgentsService</c>;
/// here a task's owner, default the agent's own identity, may cancel it.
/// </summary>
public sealed class AgentDispatcher
{
    /// <summary>
    /// The fallback limiter built when none is passed in uses this limit.
    /// </summary>
    public const int DefaultMaxInFlightPerAgent = AgentConcurrencyLimiter.DefaultMaxInFlightPerAgent;

    private readonly IAgentRunner _runner;
    private readonly AgentConcurrencyLimiter _limiter;
    private readonly AgentTaskPublisher _publisher;
    private readonly Func<string, AgentPricing?> _pricing;
    /// <summary>
    /// Keyed by agent and task, so the same task id under two different agents does not collide; a
    /// second admission with the same key is refused.
    /// </summary>
    private readonly ConcurrentDictionary<(string AgentName, string TaskId), TaskCancellation> _cancellations = new();

    public AgentDispatcher(IAgentRunner runner, AgentConcurrencyLimiter? limiter = null, AgentTaskPublisher? publisher = null,
        Func<string, AgentPricing?>? pricing = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
        _limiter = limiter ?? new AgentConcurrencyLimiter(DefaultMaxInFlightPerAgent);
        _publisher = publisher ?? AgentTaskPublisher.Default;
        _pricing = pricing ?? (_ => null);
    }

    /// <summary>The per-agent in-flight limit, for runtime adjustment by the resource policy.</summary>
    public AgentConcurrencyLimiter Limiter => _limiter;

    /// <summary>
    /// Starts an agent task without awaiting it; rejected with a status message when the agent is
    /// at its concurrency limit. The task runs as the envelope's Principal - the start operation
    /// already assigned one (default: the agent itself) and provider calls bill to it. An
    /// explicit replyTopic echoes the result as
    /// <c>{"version":1,"agent":"…","taskId":"…","ok":true,"status":"done","text":"…"}</c>, or
    /// <c>{"version":1,"agent":"…","taskId":"…","ok":false,"status":"…","code":"…","message":"…"}</c>; without one, the
    /// result is only on the <c>.response</c> topic.
    /// </summary>
    public bool TryEnqueue(string agentName, AgentEnvelope envelope, string? replyTopic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentNullException.ThrowIfNull(envelope);

        if (!TryAdmit(agentName, envelope, replyTopic, out var cancellation, out var slot, out _))
            return false;

        // Fire and forget: ExecuteAsync handles every exception itself and releases the slot, so
        // the discarded task never faults.
        _ = Task.Run(() => ExecuteAsync(agentName, envelope, replyTopic, cancellation!, slot!));
        return true;
    }

    /// <summary>
    /// Runs an agent task in-process - the awaited arm of the same execution the MQTT path uses
    /// (concurrency slot, cancellation registry, guards, and trace all apply). A local queue
    /// declared by the agent's node makes the call wait for a slot, bounded by its wait-time cap
    /// (or the same DefaultQueueTimeout when the node declared none, so the bound holds either
    /// way); a <paramref name="queueTimeout"/> override shortens the budget for one call.
    /// Failures return as a failed <see cref="AgentRunResult"/> rather than throwing.
    /// </summary>
    public async Task<AgentRunResult> RunAsync(
        string agentName,
        AgentEnvelope envelope,
        CancellationToken cancellationToken = default,
        TimeSpan? queueTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentNullException.ThrowIfNull(envelope);

        // The slot is held before admission, so TryAdmit adopts it and does not reserve a second
        // one.
        var (reserved, message) = await _limiter.ReserveQueuedAsync(agentName, queueTimeout, cancellationToken).ConfigureAwait(false);
        if (reserved is null)
        {
            Serilog.Log.Warning("{Message}", message!);
            return Fail(agentName, envelope.TaskId, "agent_busy", message!, null);
        }

        // The slot is already disposed when a registry conflict refuses the call; that is why
        // nothing is released here.
        if (!TryAdmit(agentName, envelope, null, out var cancellation, out var slot, out var admitRefusal, reserved))
            return admitRefusal!;

        // When the caller's token fires, the task is cancelled through the registry, which marks
        // it as explicitly cancelled and not as a deadline failure.
        using var linked = cancellationToken.Register(() => Cancel(agentName, envelope.TaskId));
        return await ExecuteAsync(agentName, envelope, null, cancellation!, slot!).ConfigureAwait(false);
    }

    /// <summary>
    /// Settles task admission: holds a concurrency slot for the whole run and records the
    /// cancellation registry entry. Returns false with a filled refusal when the agent is at
    /// its limit or the task is already in flight for the agent - the reserved slot is
    /// released then, so a refused call never holds capacity. A held <paramref name="reserved"/>
    /// slot is adopted (and released here on a registry conflict) instead of claiming a new
    /// one.
    /// </summary>
    private bool TryAdmit(
        string agentName,
        AgentEnvelope envelope,
        string? replyTopic,
        out TaskCancellation? cancellation,
        out IDisposable? slot,
        out AgentRunResult? refusal,
        IDisposable? reserved = null)
    {
        cancellation = null;
        refusal = null;

        slot = reserved;
        // Only the MQTT path reserves here; the RunAsync path arrives holding a slot.
        if (reserved is null && !_limiter.TryReserve(agentName, out slot))
        {
            var limit = _limiter.Limit(agentName);
            var message = $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight).";
            Serilog.Log.Warning("{Message}", message);
            refusal = Fail(agentName, envelope.TaskId, "agent_busy", message, replyTopic, publishStatus: true);
            return false;
        }

        cancellation = new TaskCancellation { Source = new CancellationTokenSource(), Principal = envelope.Principal };
        // A duplicate task id is refused without publishing status, so the status topic of the
        // copy already running is not overwritten.
        if (!_cancellations.TryAdd((agentName, envelope.TaskId), cancellation))
        {
            // The slot this call holds is released, because a refused call must never keep
            // capacity.
            slot!.Dispose();
            cancellation.Source.Dispose();
            refusal = Fail(agentName, envelope.TaskId, "agent_busy", $"Task '{envelope.TaskId}' is already in flight for agent '{agentName}'.", replyTopic, publishStatus: false);
            return false;
        }

        return true;
    }

    public int InFlight(string agentName) => _limiter.InFlight(agentName);

    /// <summary>
    /// Cancels an in-flight task of an agent on the owner's behalf. Returns false when the
    /// task is unknown - unknown to this agent process - or no longer running. A non-null
    /// <paramref name="requestedBy"/> that differs from the task's owner is ignored mid-task,
    /// so a task stream (which does not pin a principal) cannot cancel another principal's
    /// work; callers with platform authority, like <c>AgentsService</c>, cancel without a
    /// requester.
    /// </summary>
    public bool Cancel(string agentName, string taskId, string? requestedBy = null)
    {
        if (!_cancellations.TryGetValue((agentName, taskId), out var cancellation))
            return false;

        if (requestedBy is not null && !string.Equals(requestedBy, cancellation.Principal, StringComparison.Ordinal))
        {
            Serilog.Log.Warning(
                "Ignored a cancel of agent task {AgentName}/{TaskId} from '{RequestedBy}': the task runs as another user",
                agentName, taskId, requestedBy);
            return false;
        }

        // Registry lookups act as owner checks only when there is a requester; a null requester
        // skips the check.
        return TryCancel(cancellation);
    }

    /// <summary>Cancels every in-flight task of an agent.</summary>
    public int CancelAgent(string agentName)
    {
        var count = 0;
        foreach (var (key, cancellation) in _cancellations)
        {
            // Tasks that already finished and disposed their source make TryCancel return false,
            // so they are not counted.
            if (string.Equals(key.AgentName, agentName, StringComparison.Ordinal) && TryCancel(cancellation))
                count++;
        }
        return count;
    }

    private static bool TryCancel(TaskCancellation cancellation)
    {
        try
        {
            // Before Cancel, so the run path never sees a cancellation it did not ask for.
            cancellation.ExplicitlyCanceled = true;
            cancellation.Source.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // The task finished (and released its source) between the lookup and the cancel.
            return false;
        }
    }

    private async Task<AgentRunResult> ExecuteAsync(string agentName, AgentEnvelope envelope, string? replyTopic,
        TaskCancellation cancellation, IDisposable slot)
    {
        AgentRunTrace? run = null;
        try
        {
            // The guard check runs inside the try, so a refusal here still goes through the
            // finally and releases the slot and registry entry.
            var refusal = AgentGuards.CheckRun(envelope);  // the first message is delivered now, so the run budget begins now
            if (refusal is not null)
                return Fail(agentName, envelope.TaskId, refusal.Code, refusal.Message, replyTopic);

            run = AgentRunTrace.Start(_publisher, agentName, envelope, _pricing);
            _publisher.Status(agentName, envelope.TaskId, "running", null, null);

            // A deadline that has already passed sets no timer, and the run goes ahead without
            // one.
            var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
            // For example, with 30 s left the source cancels after 30 s; because
            // ExplicitlyCanceled stays false, that cancellation is reported as deadline_exceeded.
            if (remaining > TimeSpan.Zero)
                cancellation.Source.CancelAfter(remaining);

            // The scope records token usage - provider transcripts and delegation replies - into the run trace.
            string text;
            using (AgentRunScope.Push(envelope, run.Usage))
                text = await _runner.RunAsync(agentName, envelope, cancellation.Source.Token).ConfigureAwait(false);

            // The trace is ended before the result is published, so the recorded usage covers the
            // whole run.
            run.End("done");
            _publisher.Response(agentName, envelope.TaskId, text);
            Echo(agentName, replyTopic, envelope.TaskId, text);
            _publisher.Status(agentName, envelope.TaskId, "done", null, null);
            return AgentRunResult.Done(text);
        }
        catch (AgentBudgetExhaustedException budget)
        {
            return Fail(agentName, envelope.TaskId, "budget_exhausted", budget.Message, replyTopic, run);
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the runner that was not asked for through TryCancel is treated
            // as the deadline.
            if (cancellation.ExplicitlyCanceled)
            {
                Serilog.Log.Debug("Agent task {AgentName}/{TaskId} was cancelled", agentName, envelope.TaskId);
                return Canceled(agentName, envelope.TaskId, replyTopic, run);
            }

            // The envelope's deadline triggered this cancellation - the task ran too long.
            Serilog.Log.Debug("Agent task {AgentName}/{TaskId} ran past its deadline", agentName, envelope.TaskId);
            return Fail(agentName, envelope.TaskId, "deadline_exceeded", "The task ran past its deadline.", replyTopic, run);
        }
        catch (LlmProviderException ex)
        {
            Serilog.Log.Warning("Agent task {AgentName}/{TaskId} failed ({Code}): {Reason}",
                agentName, envelope.TaskId, ex.Code, ex.Message);
            return Fail(agentName, envelope.TaskId, ex.Code, ex.Message, replyTopic, run);
        }
        catch (ApiKeyUnavailableException ex)
        {
            // An API key the topology declared but this host cannot resolve - an operator
            // configuration problem, not an internal failure: a clean failure on the task's
            // own status topic, without the stack-trace severity of the generic handler below.
            Serilog.Log.Warning("Agent task {AgentName}/{TaskId} failed: {Reason}", agentName, envelope.TaskId, ex.Message);
            Serilog.Log.Debug(ex, "Agent task {AgentName}/{TaskId} provider key unavailable", agentName, envelope.TaskId);
            return Fail(agentName, envelope.TaskId, "agent_failed", ex.Message, replyTopic, run);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Agent task {AgentName}/{TaskId} failed", agentName, envelope.TaskId);
            return Fail(agentName, envelope.TaskId, "agent_failed", ex.Message, replyTopic, run);
        }
        finally
        {
            // The entry is removed before the source is disposed, so a later Cancel does not find
            // a disposed source; a cancel that is already in progress hits
            // ObjectDisposedException, and TryCancel handles that.
            _cancellations.TryRemove((agentName, envelope.TaskId), out _);
            cancellation.Source.Dispose();
            slot.Dispose();
        }
    }

    private AgentRunResult Fail(string agentName, string taskId, string code, string message, string? replyTopic, AgentRunTrace? run = null, bool publishStatus = true)
    {
        // The failure code decides the published status, the trace end state and the returned
        // status alike.
        var status = AgentTaskStatus.ForFailureCode(code);

        run?.End(status);
        if (publishStatus)
            _publisher.Status(agentName, taskId, status, code, message);

        // Without a reply topic, the failure is visible only on the status topic.
        if (!string.IsNullOrEmpty(replyTopic))
        {
            _publisher.Raw(agentName, replyTopic, JsonSerializer.Serialize(new
            {
                version = 1,
                agent = agentName,
                taskId,
                ok = false,
                status,
                code,
                message,
            }));
        }

        // Failed results carry no text; only the done path returns text.
        return new AgentRunResult(false, status, code, message, null);
    }

    private AgentRunResult Canceled(string agentName, string taskId, string? replyTopic, AgentRunTrace? run)
    {
        run?.End("canceled");
        _publisher.Status(agentName, taskId, "canceled", null, null);

        if (!string.IsNullOrEmpty(replyTopic))
        {
            _publisher.Raw(agentName, replyTopic, JsonSerializer.Serialize(new
            {
                version = 1,
                agent = agentName,
                taskId,
                ok = false,
                status = "canceled",
            }));
        }

        // The reply echo carries no code or message, while the returned result still includes a
        // message for in-process callers.
        return new AgentRunResult(false, "canceled", null, "The task was canceled.", null);
    }

    private void Echo(string agentName, string? replyTopic, string taskId, string text)
    {
        if (string.IsNullOrEmpty(replyTopic))
            return;

        _publisher.Raw(agentName, replyTopic, JsonSerializer.Serialize(new
        {
            version = 1,
            agent = agentName,
            taskId,
            ok = true,
            status = "done",
            text,
        }));
    }

    private sealed class TaskCancellation
    {
        public required CancellationTokenSource Source { get; init; }
        public required string Principal { get; init; }

        /// <summary>Set true before an operation's cancellation is delivered - the run path's proof the stop was asked for rather than a deadline. No race: every reader runs after that delivery.</summary>
        public bool ExplicitlyCanceled { get; set; }
    }
}
