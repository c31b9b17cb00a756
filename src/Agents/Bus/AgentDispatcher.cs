using System.Collections.Concurrent;
using TalroTix.Agents.Guards;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Skills;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Runs one agent per task: cancellation for its lifetime, lifecycle and a terminal response on the reply
/// topic. Every failure becomes a typed error on that topic, and one task never runs twice at once.
/// </summary>
public sealed class AgentDispatcher
{
    /// <summary>Concurrent tasks one agent runs until its definition says otherwise.</summary>
    public const int DefaultMaxInFlightPerAgent = 4;

    private readonly IAgentRunner _runner;
    private readonly AgentTaskPublisher _publisher;
    private readonly Func<string, AgentPricing> _pricing;
    private readonly AgentApprovals _approvals;
    private readonly AgentMetrics? _metrics;
    private readonly ConcurrentDictionary<(string agent, string task), TaskCancellation> _cancellations = new();
    private readonly ConcurrentDictionary<(string agent, string task), SuspendedTask> _suspended = new();
    private readonly ConcurrentDictionary<(string agent, string sessionId), string> _sessionRuns = new();

    public AgentDispatcher(
        IAgentRunner runner, AgentConcurrencyLimiter? limiter = null,
        AgentTaskPublisher? publisher = null, Func<string, AgentPricing?>? pricing = null,
        AgentApprovals? approvals = null, AgentMetrics? metrics = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
        // Without a limiter each agent is capped at DefaultMaxInFlightPerAgent concurrent runs.
        Limiter = limiter ?? new AgentConcurrencyLimiter(DefaultMaxInFlightPerAgent);
        _publisher = publisher ?? AgentTaskPublisher.Default;
        // Pricing may return null for an agent; AgentRunTrace receives the function as given.
        _pricing = pricing ?? (_ => null);
        _approvals = approvals ?? AgentApprovals.Shared;
        _metrics = metrics;
    }

    public AgentConcurrencyLimiter Limiter { get; }

    /// <summary>
    /// Starts a run in the background and returns immediately — false when this task is already in
    /// flight or the agent is at its concurrency limit. The outcome is published on <paramref name="replyTopic"/>.
    /// </summary>
    /// <param name="sessionTaskTopic">Non-null publishes a task-locator message on admission,
    /// used only for session-locked dispatch.</param>
    public bool TryEnqueue(
        string agentName, AgentEnvelope envelope, string? replyTopic = null, string? sessionTaskTopic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentNullException.ThrowIfNull(envelope);
        // The session lock and the locator message apply only when both a topic and a session id
        // are present.
        var announce = !string.IsNullOrEmpty(sessionTaskTopic) && !string.IsNullOrEmpty(envelope.SessionId);
        if (!TryAdmit(agentName, envelope, replyTopic, out var cancellation, out var slot, out _,
                ownedSlot: null, sessionScoped: announce))
        {
            return false;
        }
        if (announce)
        {
            // Announced only after admission, so a locator never names a task that was refused.
            AnnounceSessionTask(agentName, envelope, sessionTaskTopic!);
        }
        // ExecuteAsync owns the cancellation source and slot from here on and releases both in its
        // finally.
        _ = Task.Run(() => ExecuteAsync(agentName, envelope, replyTopic, cancellation!, slot!, completion: null, resume: null));
        return true;
    }

    /// <summary>
    /// Runs a task in process and returns its result, once an agent concurrency slot is free. It still
    /// runs once with no other run of the same task in flight. A run that pauses for approval or hands
    /// off returns only when the task has finally ended.
    /// </summary>
    /// <param name="queueTimeout">How long to wait for an agent concurrency slot before refusing
    /// with <c>agent_busy</c>.</param>
    public async Task<AgentRunResult> RunAsync(
        string agentName, AgentEnvelope envelope, CancellationToken cancellationToken = default,
        TimeSpan? queueTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentNullException.ThrowIfNull(envelope);
        // The slot is reserved first, so a queue wait never holds a task or session registration.
        var (reserved, busy) = await Limiter.ReserveQueuedAsync(agentName, queueTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (reserved is null)
        {
            Log.Warning("{Message}", busy);
            return Fail(agentName, envelope.TaskId, "agent_busy", busy!, null);
        }
        if (!TryAdmit(agentName, envelope, null, out var cancellation, out var slot, out var refusal, ownedSlot: reserved))
        {
            return refusal!;
        }
        // A run that pauses for approval or hands off answers through this completion once the task ends.
        var completion = new TaskCompletionSource<AgentRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A cancel from the caller's token goes through the same path as a service-level cancel,
        // with no principal check.
        using (cancellationToken.Register(() => Cancel(agentName, envelope.TaskId)))
        {
            var result = await ExecuteAsync(agentName, envelope, null, cancellation!, slot!, completion, resume: null)
                .ConfigureAwait(false);
            // A paused or handed-off run returns at once from ExecuteAsync, so the caller waits on
            // the completion, which the path that ends the task fills.
            return result.Status == AgentTaskStatus.InputRequired || result.Status == AgentTaskStatus.HandedOff
                ? await completion.Task.ConfigureAwait(false)
                : result;
        }
    }

    /// <summary>
    /// Registers an admitted task and its cancellation source, ready to be cancelled, or explains the refusal.
    /// </summary>
    private bool TryAdmit(
        string agentName, AgentEnvelope envelope, string? replyTopic,
        out TaskCancellation? cancellation, out IDisposable? slot, out AgentRunResult? refusal,
        IDisposable? ownedSlot = null, bool sessionScoped = false)
    {
        cancellation = null;
        refusal = null;
        slot = ownedSlot;
        // An async caller (RunAsync) waits for the slot before admitting and hands the already-owned slot in here.
        if (ownedSlot is null && !Limiter.TryReserve(agentName, out slot))
        {
            var limit = Limiter.Limit(agentName);
            var message = $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight).";
            Log.Warning("{Message}", message);
            refusal = Fail(agentName, envelope.TaskId, "agent_busy", message, replyTopic);
            return false;
        }
        // Session lock: one run per (agent, session).
        if (sessionScoped
            && !_sessionRuns.TryAdd((agentName, envelope.SessionId!), envelope.TaskId))
        {
            // The slot reserved above, or the one handed in, goes back before refusing, so a
            // refused task never holds agent capacity.
            slot!.Dispose();
            refusal = Fail(agentName, envelope.TaskId, AgentErrorCodes.AgentBusy,
                $"Session '{envelope.SessionId}' already has a task in flight for agent '{agentName}'.", replyTopic);
            return false;
        }
        cancellation = new TaskCancellation { Source = new CancellationTokenSource(), Principal = envelope.Principal };
        // A task awaiting approval still counts as in flight, so it cannot be admitted a second time.
        if (_suspended.ContainsKey((agentName, envelope.TaskId))
            || !_cancellations.TryAdd((agentName, envelope.TaskId), cancellation))
        {
            slot!.Dispose();
            cancellation.Source.Dispose();
            // Only the session lock taken above is undone, and only when this call took it.
            if (sessionScoped) ReleaseSession(agentName, envelope);
            refusal = Fail(agentName, envelope.TaskId, "agent_busy",
                $"Task '{envelope.TaskId}' is already in flight for agent '{agentName}'.", replyTopic, publishStatus: false);
            return false;
        }
        return true;
    }

    /// <summary>A terminal refusal for a task that could not start, for callers accepting work synchronously.</summary>
    public AgentRunResult Reject(string agentName, string taskId, string code, string message, string? replyTopic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        return Fail(agentName, taskId, code, message, replyTopic);
    }

    /// <summary>How many tasks of one agent hold a concurrency slot right now.</summary>
    public int InFlight(string agentName) => Limiter.InFlight(agentName);

    /// <summary>The task id currently holding this session's lock, if any.</summary>
    public string? SessionTask(string agentName, string sessionId) =>
        _sessionRuns.TryGetValue((agentName, sessionId), out var taskId) ? taskId : null;

    /// <summary>Cancels this session's in-flight task, if one is running.</summary>
    public bool CancelSession(string agentName, string sessionId, string? requestedBy = null)
    {
        var taskId = SessionTask(agentName, sessionId);
        return taskId is not null && Cancel(agentName, taskId, requestedBy);
    }

    /// <summary>How many runs of one agent are waiting on an approval rather than on a concurrency slot.</summary>
    public int Suspended(string agentName) => _suspended.Keys.Count(key => string.Equals(key.agent, agentName, StringComparison.Ordinal));

    /// <summary>
    /// Cancels one task. A null <paramref name="requestedBy"/> is a service-level cancel and always wins;
    /// a cancel that names a principal only stands when it is that task's own principal, so a caller
    /// cannot stop another user's run just by knowing its task id.
    /// </summary>
    public bool Cancel(string agentName, string taskId, string? requestedBy = null)
    {
        if (_suspended.TryGetValue((agentName, taskId), out var suspended))
        {
            // A parked task has no cancellation source, so it is ended through the suspended path,
            // under the same owner check.
            return IsRequestedByOwner(agentName, taskId, suspended.Envelope.Principal, requestedBy)
                && EndSuspended(suspended, explicitCancel: true);
        }
        if (!_cancellations.TryGetValue((agentName, taskId), out var cancellation)
            || !IsRequestedByOwner(agentName, taskId, cancellation.Principal, requestedBy))
        {
            return false;
        }
        return TryCancel(cancellation);
    }

    /// <summary>
    /// A service-level cancel of every running and parked task of one agent, with no owner check;
    /// returns how many it ended.
    /// </summary>
    public int CancelAgent(string agentName)
    {
        var cancelled = 0;
        // Iterating a ConcurrentDictionary is a snapshot-free live enumeration; entries added or
        // removed during the loop may or may not be seen.
        foreach (var ((name, _), cancellation) in _cancellations)
        {
            if (string.Equals(name, agentName, StringComparison.Ordinal) && TryCancel(cancellation))
            {
                cancelled++;
            }
        }
        foreach (var ((name, _), suspended) in _suspended)
        {
            if (string.Equals(name, agentName, StringComparison.Ordinal) && EndSuspended(suspended, explicitCancel: true))
            {
                cancelled++;
            }
        }
        return cancelled;
    }

    /// <summary>
    /// A null requester is the service itself; a named requester must match the task's principal
    /// exactly, case included.
    /// </summary>
    private static bool IsRequestedByOwner(string agentName, string taskId, string? principal, string? requestedBy)
    {
        if (requestedBy is null || string.Equals(requestedBy, principal, StringComparison.Ordinal))
        {
            return true;
        }
        Log.Warning("Ignored a cancel of agent task {AgentName}/{TaskId} from '{RequestedBy}': the task runs as another user",
            agentName, taskId, requestedBy);
        return false;
    }

    /// <summary>False when the run ended between the lookup and the cancel.</summary>
    private static bool TryCancel(TaskCancellation cancellation)
    {
        try
        {
            // The flag is set before Cancel so the catch in ExecuteAsync, which runs after the
            // token fires, reads it as an explicit cancel.
            cancellation.ExplicitlyCanceled = true;
            cancellation.Source.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private async Task<AgentRunResult> ExecuteAsync(
        string agentName, AgentEnvelope envelope, string? replyTopic, TaskCancellation cancellation, IDisposable slot,
        TaskCompletionSource<AgentRunResult>? completion, SuspendedTask? resume)
    {
        // A resumed task has already published its start, its usage so far and its earlier text.
        AgentRunTrace? run = resume?.Run;
        var earlier = resume?.Text ?? string.Empty;
        var suspendedForApproval = false;
        AgentRunResult outcome;
        try
        {
            // A resume runs no guards: that work already passed when the task started, and
            // replaying it would spend the budget a second time.
            if (resume is null)
            {
                if (AgentGuards.CheckRun(envelope) is { } refusal)
                {
                    return Complete(completion,
                        Fail(agentName, envelope.TaskId, refusal.Code, refusal.Message, replyTopic));
                }
                run = AgentRunTrace.Start(_publisher, agentName, envelope, _pricing, _metrics);
            }
            _publisher.Status(agentName, envelope.TaskId, AgentTaskStatus.Running);
            // The deadline is measured from now, not from admission, so a resumed task gets only
            // what is left of its budget.
            var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                cancellation.Source.CancelAfter(remaining);
            }
            else
            {
                // The deadline has already passed, so the source is cancelled at once and the
                // runner sees a cancelled token from its first await.
                cancellation.Source.Cancel();
            }
            var approvals = new AgentApprovalContext(canSuspend: true)
            {
                ResumeState = resume?.State,
                ResumeCalls = resume?.Calls ?? [],
            };
            if (resume is not null)
            {
                // Decisions are replayed into the fresh approval context before the runner starts,
                // so the resumed calls find their answers waiting.
                foreach (var (callId, decision) in resume.Decisions)
                {
                    approvals.Decide(callId, decision);
                }
            }
            string text;
            using (AgentRunScope.Push(envelope, run!.Usage, approvals))
            {
                // Text from before a pause is prepended, so the final response holds the whole
                // output across any number of suspensions.
                text = earlier + await _runner.RunAsync(agentName, envelope, cancellation.Source.Token).ConfigureAwait(false);
            }
            run.End(AgentTaskStatus.Done);
            _publisher.Response(agentName, envelope.TaskId, text);
            PublishResult(agentName, replyTopic, envelope.TaskId, text);
            _publisher.Status(agentName, envelope.TaskId, AgentTaskStatus.Done);
            outcome = AgentRunResult.Done(text);
        }
        catch (Runtime.AgentSuspendedException suspension)
        {
            // The run is always set by now: a fresh run created it after the guards, and a resume
            // carried it over.
            var result = Suspend(agentName, envelope, replyTopic, run!, suspension, earlier, completion);
            // When Suspend fails instead (nothing to approve, or the task is already parked), the
            // session is released in finally like any other ending.
            suspendedForApproval = result.Status == AgentTaskStatus.InputRequired;
            return result;
        }
        catch (Runtime.AgentHandoffException handoff)
        {
            return HandOff(agentName, envelope, replyTopic, run!, handoff.Handoff, completion);
        }
        catch (AgentBudgetExhaustedException ex)
        {
            outcome = Fail(agentName, envelope.TaskId, AgentErrorCodes.BudgetExhausted, ex.Message, replyTopic, run);
        }
        catch (OperationCanceledException)
        {
            // A cancel always sets this flag before cancelling the source; any other cancellation
            // here came from CancelAfter, which means the deadline.
            if (cancellation.ExplicitlyCanceled)
            {
                Log.Debug("Agent task {AgentName}/{TaskId} was cancelled", agentName, envelope.TaskId);
                outcome = Canceled(agentName, envelope.TaskId, replyTopic, run);
            }
            else
            {
                Log.Debug("Agent task {AgentName}/{TaskId} ran past its deadline", agentName, envelope.TaskId);
                outcome = Fail(agentName, envelope.TaskId,
                    AgentErrorCodes.DeadlineExceeded, "The task ran past its deadline.", replyTopic, run);
            }
        }
        catch (Runtime.Ollama.LlmProviderException ex)
        {
            Log.Warning("Agent task {AgentName}/{TaskId} failed ({Code}): {Reason}",
                agentName, envelope.TaskId, ex.Code, ex.Message);
            outcome = Fail(agentName, envelope.TaskId, ex.Code, ex.Message, replyTopic, run);
        }
        catch (Runtime.ApiKeyUnavailableException ex)
        {
            Log.Warning("Agent task {AgentName}/{TaskId} failed: {Reason}", agentName, envelope.TaskId, ex.Message);
            Log.Debug(ex, "Agent task {AgentName}/{TaskId} provider key unavailable", agentName, envelope.TaskId);
            outcome = Fail(agentName, envelope.TaskId, "agent_failed", ex.Message, replyTopic, run);
        }
        catch (AgentOutputException ex)
        {
            outcome = Fail(agentName, envelope.TaskId, AgentErrorCodes.InvalidOutput, ex.Message, replyTopic, run);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Agent task {AgentName}/{TaskId} failed", agentName, envelope.TaskId);
            outcome = Fail(agentName, envelope.TaskId, "agent_failed", ex.Message, replyTopic, run);
        }
        finally
        {
            // The cancellation entry is removed before its source is disposed, so a later Cancel
            // finds no entry; one that already looked it up gets ObjectDisposedException and
            // reports false.
            _cancellations.TryRemove(new KeyValuePair<(string agent, string task), TaskCancellation>(
                (agentName, envelope.TaskId), cancellation));
            cancellation.Source.Dispose();
            slot.Dispose();
            // A task parked for approval keeps its session lock across the pause; the path that
            // finally ends it (resume, expiry or cancel) releases it.
            if (!suspendedForApproval)
            {
                ReleaseSession(agentName, envelope);
            }
        }
        return Complete(completion, outcome);
    }

    /// <summary>Answers a synchronous caller and lets the host task end; a fire-and-forget run has no completion to fill.</summary>
    private static AgentRunResult Complete(TaskCompletionSource<AgentRunResult>? completion, AgentRunResult result)
    {
        completion?.TrySetResult(result);
        return result;
    }

    /// <summary>
    /// Continues a run on its new target and closes out this one. The target's own stream, status and
    /// the same reply topic carry on; this run ends at the hop.
    /// </summary>
    private AgentRunResult HandOff(
        string agentName, AgentEnvelope envelope, string? replyTopic, AgentRunTrace run, AgentHandoff handoff,
        TaskCompletionSource<AgentRunResult>? completion)
    {
        // The parent's trace ends before the child is admitted; the child starts its own trace
        // from its envelope.
        run.End("handed_off");
        _publisher.Stream(agentName, envelope.TaskId, AgentStreamEvents.Hop(envelope, agentName, handoff.Target, "handoff", handoff.Child.TaskId));
        _publisher.Status(agentName, envelope.TaskId, "handed_off");
        // The target admits itself: its slot is the agent's to take, like any caller's.
        if (!TryAdmit(handoff.Target, handoff.Child, replyTopic, out var cancellation, out var slot, out var refusal))
        {
            return Complete(completion, refusal!);
        }
        // The child run is given the parent's completion and reply topic, so a synchronous caller
        // waits through every hop and sees only the final outcome.
        _ = Task.Run(() => ExecuteAsync(handoff.Target, handoff.Child, replyTopic, cancellation!, slot!, completion, resume: null));
        return new AgentRunResult(Success: true, Status: AgentTaskStatus.HandedOff);
    }

    /// <summary>
    /// Parks the run on its approval requests and answers the caller with the task state instead of an
    /// outcome. The task's deadline still bounds the wait.
    /// </summary>
    private AgentRunResult Suspend(
        string agentName, AgentEnvelope envelope, string? replyTopic, AgentRunTrace run,
        Runtime.AgentSuspendedException suspension, string earlier,
        TaskCompletionSource<AgentRunResult>? completion)
    {
        var approved = new List<AgentDeferredCall>();
        foreach (var call in suspension.Deferred)
        {
            if (call.Request is not null)
            {
                approved.Add(call);
            }
        }
        var suspended = new SuspendedTask
        {
            Agent = agentName,
            Envelope = envelope,
            ReplyTopic = replyTopic,
            Run = run,
            State = suspension.State,
            Calls = suspension.Deferred,
            Text = earlier + suspension.Text,
            Completion = completion,
            Outstanding = approved.Count,
        };

        // No call with a request means there is nothing to approve and nothing to resume on.
        if (approved.Count == 0 || !_suspended.TryAdd((agentName, envelope.TaskId), suspended))
        {
            return Complete(completion, Fail(agentName, envelope.TaskId, "agent_failed",
                "The task stopped without an approval to wait for.", replyTopic, run));
        }
        // The task is now held by the suspended map, so this run's cancellation entry goes before any
        // decision can resume it.
        _cancellations.TryRemove((agentName, envelope.TaskId), out _);
        Log.Information("Agent task {AgentName}/{TaskId} is waiting for {Count} approval(s)",
            agentName, envelope.TaskId, approved.Count);
        _publisher.Status(agentName, envelope.TaskId, AgentTaskStatus.InputRequired);

        // The deadline governs the whole task: it cancels the approval wait like any other wait,
        // and expiring rather than resuming is how an unanswered review ends.
        var expiry = new CancellationTokenSource();
        suspended.Expiry = expiry;
        // Registered before CancelAfter, so an expiry that fires at once still runs Expire.
        expiry.Token.Register(() => Expire(suspended));
        var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            expiry.CancelAfter(remaining);
        }
        foreach (var call in approved)
        {
            var callId = call.CallId;
            // Requests go out only after the task is in the suspended map, so a decision that
            // answers synchronously can still claim it.
            _approvals.Request(call.Request!, decision => OnDecision(suspended, callId, decision));
        }
        // Cancelled only after the requests are filed, so ResolveTask in Expire finds and closes
        // them instead of leaving them open.
        if (remaining <= TimeSpan.Zero)
        {
            // The deadline already passed, so the task ends rather than waiting for an approval nobody answers in time.
            expiry.Cancel();
        }
        _metrics?.Touch(agentName);
        return new AgentRunResult(Success: true, Status: AgentTaskStatus.InputRequired);
    }

    /// <summary>Records one decision and resumes the task once every approval has one.</summary>
    private void OnDecision(SuspendedTask suspended, string callId, AgentApprovalDecision decision)
    {
        // A decision is stored before the counter drops, so the resume that follows sees every
        // answer.
        suspended.Decisions[callId] = decision;
        // The last decision brings the count to zero and triggers a single resume; with three
        // calls, the third answer resumes the task.
        if (Interlocked.Decrement(ref suspended.Outstanding) == 0)
        {
            Resume(suspended);
        }
    }

    /// <summary>
    /// Continues a task on a fresh agent slot, or ends it when the deadline arrived first. Every terminal
    /// outcome — including a resume that could not reacquire its slot — is admitted through the same
    /// registration and cancellation path as a new run, so the task never becomes unknowable
    /// between 'input_required' and its outcome.
    /// </summary>
    private void Resume(SuspendedTask suspended)
    {
        if (!TryClaim(suspended))
        {
            return;
        }
        var agentName = suspended.Agent;
        var envelope = suspended.Envelope;
        // Registered before the queued slot is awaited: the task has left the suspended map, so
        // this map is all that can interrupt the reacquisition and an explicit cancel landing in
        // that window must reach it.
        var cancellation = new TaskCancellation { Source = new CancellationTokenSource(), Principal = envelope.Principal };
        if (!_cancellations.TryAdd((agentName, envelope.TaskId), cancellation))
        {
            cancellation.Source.Dispose();
            ReleaseSession(agentName, envelope);
            Complete(suspended.Completion, Fail(agentName, envelope.TaskId, AgentErrorCodes.AgentBusy,
                $"Task '{envelope.TaskId}' is already in flight for agent '{agentName}'.", suspended.ReplyTopic, suspended.Run));
            return;
        }
        // Reacquiring the slot waits on the limiter's queue, so it runs on a pool task rather than
        // on the decision callback.
        _ = Task.Run(async () =>
        {
            var remaining = envelope.DeadlineUtc - DateTime.UtcNow;
            IDisposable? slot = null;
            var busy = "The task ran past its deadline.";
            if (remaining > TimeSpan.Zero)
            {
                try
                {
                    (slot, busy) = await Limiter.ReserveQueuedAsync(agentName, remaining, cancellation.Source.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancel or expiry while queued never reaches ExecuteAsync, so the outcome branch below reports it.
                    slot = null;
                }
            }
            // A null slot means the queue wait timed out, was cancelled, or the deadline had
            // already passed; the deadline check falls through with the preset message and no wait
            // at all.
            if (slot is null)
            {
                _cancellations.TryRemove((agentName, envelope.TaskId), out _);
                ReleaseSession(agentName, envelope);
                // An explicit cancel wins over the deadline and over a busy limiter, so a caller
                // who cancelled always sees 'canceled' rather than a timeout.
                var outcome = cancellation.ExplicitlyCanceled
                    ? Canceled(agentName, envelope.TaskId, suspended.ReplyTopic, suspended.Run)
                    : remaining <= TimeSpan.Zero
                        ? Fail(agentName, envelope.TaskId, AgentErrorCodes.DeadlineExceeded, busy, suspended.ReplyTopic, suspended.Run)
                        : Fail(agentName, envelope.TaskId, AgentErrorCodes.AgentBusy, busy, suspended.ReplyTopic, suspended.Run);
                cancellation.Source.Dispose();
                Complete(suspended.Completion, outcome);
                return;
            }
            // ExecuteAsync owns the cancellation source and this slot from here on, and resolves the
            // synchronous caller.
            await ExecuteAsync(agentName, envelope, suspended.ReplyTopic, cancellation, slot, suspended.Completion, suspended)
                .ConfigureAwait(false);
        });
    }

    /// <summary>Ends a task whose deadline arrived before the customer answered.</summary>
    private void Expire(SuspendedTask suspended)
    {
        if (!TryClaim(suspended))
        {
            return;
        }
        // Frees the session lock immediately.
        ReleaseSession(suspended.Agent, suspended.Envelope);
        // A customer answering after this point must find the task over, not still awaiting an answer.
        _approvals.ResolveTask(suspended.Agent, suspended.Envelope.TaskId,
            AgentApprovalDecision.Expired("The task's deadline passed before every approval was answered."));
        Complete(suspended.Completion, Fail(suspended.Agent, suspended.Envelope.TaskId, AgentErrorCodes.DeadlineExceeded,
            "The task ran past its deadline while waiting for approval.", suspended.ReplyTopic, suspended.Run));
    }

    /// <summary>
    /// Ends a suspended task because it was cancelled; its approval requests go with it. Returns false
    /// when something else ended the task first — a resume, a decision or the deadline — in which case
    /// that path's outcome stands.
    /// </summary>
    private bool EndSuspended(SuspendedTask suspended, bool explicitCancel)
    {
        if (!TryClaim(suspended))
        {
            return false;
        }
        ReleaseSession(suspended.Agent, suspended.Envelope);
        _approvals.ResolveTask(suspended.Agent, suspended.Envelope.TaskId,
            AgentApprovalDecision.Expired("The task was cancelled."));
        // Only an explicit cancel publishes a canceled outcome here; otherwise the caller reports
        // the ending itself.
        if (explicitCancel)
        {
            Complete(suspended.Completion, Canceled(suspended.Agent, suspended.Envelope.TaskId,
                suspended.ReplyTopic, suspended.Run));
        }
        return true;
    }

    private void ReleaseSession(string agentName, AgentEnvelope envelope)
    {
        if (!string.IsNullOrEmpty(envelope.SessionId))
        {
            // Removing by key and value releases the lock only while this task still holds it, so
            // a late release never frees a session that another task has since taken.
            _sessionRuns.TryRemove(new KeyValuePair<(string Agent, string SessionId), string>(
                (agentName, envelope.SessionId!), envelope.TaskId));
        }
    }

    /// <summary>Publishes which task now holds the session's lock, so a client can follow that task
    /// from its first update.</summary>
    private void AnnounceSessionTask(string agentName, AgentEnvelope envelope, string topic)
    {
        _publisher.Raw(agentName, topic, System.Text.Json.JsonSerializer.Serialize(new
        {
            v = 1,
            agentName,
            taskId = envelope.TaskId,
            sessionId = envelope.SessionId,
        }));
    }

    private bool TryClaim(SuspendedTask suspended)
    {
        // Removing only when the stored value is this same instance makes the claim single: the
        // decision callback, the expiry and a cancel race here and exactly one of them wins.
        if (!_suspended.TryRemove(new KeyValuePair<(string Agent, string Task), SuspendedTask>((suspended.Agent, suspended.Envelope.TaskId), suspended)))
        {
            return false;
        }
        // The expiry source is disposed by whoever claims the task, so a timer still pending
        // afterwards cannot fire a second ending.
        suspended.Expiry?.Dispose();
        return true;
    }

    private AgentRunResult Fail(
        string agentName, string taskId, string code, string message, string? replyTopic, AgentRunTrace? run = null,
        bool publishStatus = true)
    {
        // The code sets the status, so agent_busy, deadline and budget failures each map to their
        // own terminal status.
        var status = AgentTaskStatus.ForFailureCode(code);
        run?.End(status);
        if (publishStatus)
        {
            _publisher.Status(agentName, taskId, status, code: code, message: message);
        }
        if (!string.IsNullOrEmpty(replyTopic))
        {
            _publisher.Raw(agentName, replyTopic, System.Text.Json.JsonSerializer.Serialize(new
            {
                v = 1,
                agentName,
                taskId,
                succeeded = false,
                status,
                errorCode = code,
                message,
            }));
        }
        return new AgentRunResult(Success: false, Status: status, Code: code, Message: message);
    }

    /// <summary>Cancelling is the task doing what was asked, not failing — the same terminal shape as a completion.</summary>
    private AgentRunResult Canceled(string agentName, string taskId, string? replyTopic, AgentRunTrace? run)
    {
        run?.End(AgentTaskStatus.Canceled);
        _publisher.Status(agentName, taskId, AgentTaskStatus.Canceled);
        if (!string.IsNullOrEmpty(replyTopic))
        {
            _publisher.Raw(agentName, replyTopic, System.Text.Json.JsonSerializer.Serialize(new
            {
                v = 1,
                agentName,
                taskId,
                succeeded = false,
                status = AgentTaskStatus.Canceled,
            }));
        }
        return new AgentRunResult(Success: false, Status: AgentTaskStatus.Canceled, Message: "The task was canceled.");
    }

    /// <summary>Echoes the final result back to the caller on its reply topic.</summary>
    private void PublishResult(string agentName, string? replyTopic, string taskId, string text)
    {
        if (string.IsNullOrEmpty(replyTopic))
        {
            return;
        }
        _publisher.Raw(agentName, replyTopic, System.Text.Json.JsonSerializer.Serialize(new
        {
            v = 1,
            agentName,
            taskId,
            succeeded = true,
            status = AgentTaskStatus.Done,
            text,
        }));
    }

    private sealed class TaskCancellation
    {
        public required CancellationTokenSource Source { get; init; }

        /// <summary>Who owns the task.</summary>
        public required string? Principal { get; init; }

        public bool ExplicitlyCanceled { get; set; }
    }

    /// <summary>
    /// A run paused on at least one approval request. Whoever resumed or expired it has removed it
    /// from the suspended map, which is what keeps each decision single — the decision callback and the
    /// deadline race for the removal.
    /// </summary>
    private sealed class SuspendedTask
    {
        /// <summary>How many of the task's requests still have no decision.</summary>
        public int Outstanding;

        public required string Agent { get; init; }

        public required AgentEnvelope Envelope { get; init; }

        public required string? ReplyTopic { get; init; }

        public required AgentRunTrace Run { get; init; }

        /// <summary>The state the model stopped at, to resume from.</summary>
        public required System.Text.Json.JsonElement State { get; init; }

        public required IReadOnlyList<AgentDeferredCall> Calls { get; init; }

        /// <summary>Text the model produced before the pause, carried over to the final response.</summary>
        public required string Text { get; init; }

        public required TaskCompletionSource<AgentRunResult>? Completion { get; init; }

        public CancellationTokenSource? Expiry { get; set; }

        public ConcurrentDictionary<string, AgentApprovalDecision> Decisions { get; } = new(StringComparer.Ordinal);
    }
}
