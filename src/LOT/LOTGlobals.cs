using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.AI;
using TalroTix.Station;

namespace TalroTix.LOT;

/// <summary>
/// Global variables for LOT runtime environment
/// </summary>
public partial class LOTGlobals
{
    public string Script { get; set; }
    public object EventData { get; set; }
    public string User { get; set; }

    /// <summary>
    /// Principal that the LOT evaluation runs as. When it is a federated principal,
    /// <see cref="ResolvePrincipal"/> returns it instead of looking up <see cref="User"/>.
    /// </summary>
    public TalroTix.Users.MQTTUser Principal { get; set; }

    /// <summary>
    /// Returns the federated <see cref="Principal"/> when set; otherwise looks the user up by username.
    /// </summary>
    private TalroTix.Users.MQTTUser ResolvePrincipal()
    {
        var principal = Principal;
        // Only a federated principal is returned directly. A non-federated one is ignored, and the
        // user is resolved by name.
        if (principal?.IsFederated == true)
        {
            return principal;
        }

        return TalroTix.Users.MQTTUsers.GetUserByUsername(User);
    }

    /// <summary>
    /// Gets the topic triggering the LOT script.
    /// </summary>
    public string Topic { get; set; }

    /// <summary>
    /// Full triggering topic (concrete, wildcards substituted when applicable).
    /// Distinct from <see cref="Topic"/>: Topic is the trigger pattern (which may contain '+'),
    /// TriggeredTopic is the concrete topic the message actually arrived on.
    /// </summary>
    public string TriggeredTopic { get; set; }

    /// <summary>
    /// Gets or sets the action name
    /// </summary>
    public string ActionName { get; set; }

    public int CurrentLotLine;

    private Exception _errorException;
    private string _errorSource;
    private int _errorHandlerDepth;
    private Stack<(Exception, string)> _outerErrorContexts;

    /// <summary>
    /// Set by error handlers when a handler catches an exception within the current evaluation.
    /// </summary>
    public bool ErrorHandledThisRun;

    private string _runEntityName;
    private bool _runIsModel;

    private Dictionary<string, string> _topicSnapshot;
    private bool _topicSnapshotMaterialized;

    private const int MaxTopicPayloadCacheEntries = 5000;

    internal static int MaxQueuedWritesOverride;

    internal const int MaxTracedWrites = 1000;
    internal const int MaxTracedPayloadChars = 16384;
    internal const int MaxTracedTotalChars = 1048576;

    private int _tracedChars;
    private int _tracedOmitted;

    private List<QueuedMessage> _publishBuffer;

    internal const int AggregateTopicLimitDefault = 500;

    [ThreadStatic]
    private static Random t_random;

    private const int MaxBoundedRegexCacheEntries = 512;

    private const double EpochMillisecondsMin = 946684800000d;
    private const double EpochMillisecondsMax = 4102444800000d;

    private const NumberStyles StrictIntStyles = NumberStyles.Integer;
    private const NumberStyles StrictDoubleStyles = NumberStyles.Float;

    /// <summary>
    /// True while at least one <c>WHEN ERROR OCCURS</c> handler body is executing.
    /// </summary>
    public bool IsInsideErrorHandler => _errorHandlerDepth > 0;

    /// <summary>
    /// Records the failing exception (unwrapped) and where it was thrown for the duration of a
    /// <c>WHEN ERROR OCCURS</c> handler. When a handler is already active, its error context is
    /// stacked and restored by <see cref="EndErrorHandler"/>.
    /// </summary>
    public void BeginErrorHandler(Exception exception, string source)
    {
        // Nested handlers: keep the outer context so EndErrorHandler can restore it.
        if (_errorHandlerDepth > 0)
        {
            // The stack is created only on the first nested handler.
            _outerErrorContexts ??= new Stack<(Exception, string)>();
            _outerErrorContexts.Push((_errorException, _errorSource));
        }
        // The exception is unwrapped so handlers see the underlying error's message and type name
        // through GetErrorMessage and GetErrorCode.
        _errorException = LotCancellation.Unwrap(exception);
        _errorSource = source ?? "";
        _errorHandlerDepth++;
    }

    /// <summary>
    /// Leaves the current error handler: restores the outer handler's error context, or clears
    /// the error state when the outermost handler exits.
    /// </summary>
    public void EndErrorHandler()
    {
        // An unmatched End (depth already zero) is clamped back to zero instead of going negative.
        _errorHandlerDepth--;
        if (_errorHandlerDepth <= 0)
        {
            _errorHandlerDepth = 0;
            _errorException = null;
            _errorSource = null;
            // Outermost exit: drop any stale frames so the next dispatch starts clean.
            _outerErrorContexts?.Clear();
        }
        else if (_outerErrorContexts is { Count: > 0 })
        {
            (_errorException, _errorSource) = _outerErrorContexts.Pop();
        }
    }

    /// <summary>
    /// Returns the current captured exception's message. Falls back to "" when no handler is active.
    /// </summary>
    public string GetErrorMessage() => _errorException?.Message ?? "";

    /// <summary>
    /// Type name of the captured exception. Falls back to "".
    /// </summary>
    public string GetErrorCode() => _errorException?.GetType().Name ?? "";

    /// <summary>
    /// String describing where the error happened, or "" when no handler is active.
    /// </summary>
    public string GetErrorSource() => _errorSource ?? "";

    /// <summary>
    /// Disposes the per-run deadline cancellation token source.
    /// </summary>
    internal void ReleaseRunResources()
    {
        // The field is cleared before Dispose, so a second call finds null and does nothing.
        var cts = _runDeadlineCts;
        _runDeadlineCts = null;
        cts?.Dispose();
    }

    /// <summary>
    /// Bounded wait for a <c>Task</c> the LOT engine issues. Waits at most until the run's
    /// deadline; on a timeout cancels the per-run token, observes the abandoned task's
    /// exception and throws <see cref="LotActionTimeoutException"/>.
    /// </summary>
    public void WaitWithinDeadline(System.Threading.Tasks.Task task, string waitingFor)
    {
        // No per-run deadline: return and let the caller wait on the task itself.
        if (ActionDeadlineUtc is not { } dl) return;
        if (!task.IsCompleted)
        {
            // The remaining budget is measured once. A negative value skips the wait entirely and
            // goes straight to the timeout path.
            var remaining = dl - DateTime.UtcNow;
            // remaining <= 0 → the per-run deadline already passed; don't block at all.
            bool completed = remaining > TimeSpan.Zero && WaitQuietly(task, remaining);
            if (!completed)
            {
                // ReleaseRunResources may already have disposed the source, so a late Cancel is
                // ignored rather than allowed to replace the timeout with ObjectDisposedException.
                try { _runDeadlineCts?.Cancel(); }
                catch (ObjectDisposedException) { }
                // Abandon the task; the continuation reads .Exception so a later fault
                // is observed.
                task.ContinueWith(t => t.Exception, System.Threading.CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw CreateTimeoutException(waitingFor);
            }
        }

        // Past the deadline anyway: still flag the run as timed out.
        if (DateTime.UtcNow >= dl)
            throw CreateTimeoutException(waitingFor);
    }

    /// <summary>
    /// Waits for the task up to <paramref name="timeout"/>; a faulted task counts as finished.
    /// </summary>
    private static bool WaitQuietly(Task task, TimeSpan timeout)
    {
        try
        {
            // Task.Wait(TimeSpan) rejects timeouts beyond int.MaxValue milliseconds.
            return timeout.TotalMilliseconds >= int.MaxValue ? WaitForever(task) : task.Wait(timeout);
        }
        catch (AggregateException)
        {
            // A faulted task counts as finished here. Its exception reaches the caller later
            // through GetAwaiter().GetResult().
            return true;
        }
    }

    private static bool WaitForever(Task task)
    {
        task.Wait();
        return true;
    }

    /// <summary>
    /// Returns the remaining wall-clock budget for child waits, capped at cap.
    /// </summary>
    public TimeSpan GetPythonDispatchWait(TimeSpan cap)
    {
        if (ActionDeadlineUtc is not { } dl)
        {
            return cap;
        }

        var remaining = dl - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            // Since remaining <= 0, the deadline has passed, so this throws
            // LotActionTimeoutException; the return below is reached only with a positive
            // remaining time.
            CheckActionDeadline();
        }

        // Example: cap 10s with 3s left until the deadline returns 3s; with 60s left it returns
        // the 10s cap.
        return remaining < cap ? remaining : cap;
    }

    public string TriggeredPayload { get; set; }

    public byte[] TriggeredPayloadBytes { get; set; }
    public Guid Guid { get; set; }
    public string TriggeredTopicSchema { get; set; }

    /// <summary>
    /// MQTT client id of the sender of the triggering message.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Endpoint identifier of the MQTT client that triggered the script.
    /// </summary>
    public string Endpoint { get; set; }

    /// <summary>
    /// CONNECT.CleanSession flag of the triggering client.
    /// </summary>
    public bool CleanSession { get; set; }

    public string DisconnectReason { get; set; }

    public string SubscribeTopic { get; set; }

    public Dictionary<string, object> InvocationParameters { get; set; }
    public string InvocationPayload { get; set; }

    /// <summary>
    /// Lazy snapshot of every (topic, payload) pair in ScriptManager — taken on the
    /// first script access, NOT at LOTGlobals construction. The setter accepts an
    /// explicit value and short-circuits the lazy materialization.
    /// </summary>
    public Dictionary<string, string> TopicSnapshot
    {
        get
        {
            // The snapshot is taken at most once per run. A null from the loader or the setter
            // also counts as materialized and is not retried.
            if (!_topicSnapshotMaterialized)
            {
                _topicSnapshot = ScriptManager.GetTopicSnapshot();
                _topicSnapshotMaterialized = true;
            }
            return _topicSnapshot;
        }
        set
        {
            _topicSnapshot = value;
            _topicSnapshotMaterialized = true;
        }
    }

    /// <summary>
    /// Returns an invoke-time parameter by name.
    /// Missing parameter or no invocation → null (never throws).
    /// </summary>
    public string GetInvokeParam(string name)
    {
        if (InvocationParameters == null || string.IsNullOrEmpty(name)) return null;
        // A present key with a null value returns null, the same as a missing key.
        return InvocationParameters.TryGetValue(name, out var value) ? value?.ToString() : null;
    }

    private readonly Dictionary<string, JsonDocument> _executionJsonDocCache = new();

    private readonly Queue<QueuedMessage> _queue = new();
    private readonly object queueLock = new();
    private readonly object _lock = new();

    /// <summary>Enable execution tracing for UI purposes</summary>
    public bool IsTracing { get; set; }

    /// <summary>Messages published during execution when tracing is enabled</summary>
    public List<TalroTix.Helpers.TracePublishRecord> TracedMessages { get; set; }

    /// <summary>
    /// Per-action loop iteration cap. Snapshotted once per run in SnapshotRunLimits from
    /// LotRuntimeConfiguration.MaxLoopIterations (default 1_000_000).
    /// </summary>
    public int MaxLoopIterations { get; set; } = 1_000_000;

    /// <summary>
    /// Per-run memory cap. Snapshotted per run in SnapshotRunLimits from
    /// LotRuntimeConfiguration.LoopMemoryBytes (default 64 MB).
    /// </summary>
    public long LoopMemoryBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>
    /// Aggregate topic limit, snapshotted per run in SnapshotRunLimits (default 10000).
    /// </summary>
    public int AggregateTopicLimitMaxSnapshotted { get; set; } = 10000;

    internal TalroTix.Routes.AI.AgentCalls AgentCalls { get; set; } = TalroTix.Routes.AI.AgentCalls.Shared;

    public int SubscribeQos { get; set; } = -1;

    /// <summary>
    /// Hard ceiling on a single action's wall-clock duration (absolute UTC). CheckActionDeadline
    /// throws <see cref="LotActionTimeoutException"/> when DateTime.UtcNow passes it; null disables the cap.
    /// </summary>
    public DateTime? ActionDeadlineUtc { get; set; }

    /// <summary>
    /// Configured action timeout in seconds, snapshotted at run start.
    /// </summary>
    public int ActionTimeoutSecondsSnapshotted { get; set; }

    public LOTGlobals(string script, object eventData, string user, string topic, string triggeredTopic = "", string triggeredTopicSchema = "",
        Guid guid = default,
        string clientId = "")
    {
        TriggeredTopicSchema = triggeredTopicSchema;
        TriggeredTopic = triggeredTopic;
        Script = script;
        EventData = eventData;
        User = user;
        Topic = topic;
        Guid = guid;
        ClientId = clientId;
    }

    /// <summary>
    /// Snapshots the per-run execution limits from <c>LotRuntimeConfiguration</c> and
    /// sets the run's wall-clock deadline.
    /// </summary>
    public void SnapshotRunLimits(string entityName = null, bool isModel = false)
    {
        _runEntityName = entityName;
        _runIsModel = isModel;
        // If MQTTConfig is missing, a default LotRuntimeConfiguration provides the limits.
        var cfg = MQTT.Config.MQTTConfig?.LotRuntime ?? new LotRuntimeConfiguration();
        // Values below 1 fall back to the built-in defaults so that a zero or negative setting
        // cannot disable the limit.
        MaxLoopIterations = cfg.MaxLoopIterations >= 1
            ? cfg.MaxLoopIterations
            : 1_000_000;
        LoopMemoryBytes = cfg.LoopMemoryBytes >= 1L
            ? cfg.LoopMemoryBytes
            : 64L * 1024 * 1024;
        AggregateTopicLimitMaxSnapshotted = cfg.AggregateTopicLimitMax >= 1
            ? cfg.AggregateTopicLimitMax
            : 10000;
        var actionSeconds = cfg.EffectiveActionTimeoutSeconds;
        ActionTimeoutSecondsSnapshotted = actionSeconds;
        // Zero or a negative value leaves ActionDeadlineUtc null, which turns off
        // CheckActionDeadline, WaitWithinDeadline and the run token.
        ActionDeadlineUtc = actionSeconds > 0
            ? DateTime.UtcNow.AddSeconds(actionSeconds)
            : (DateTime?)null;
    }

    public void CheckActionDeadline()
    {
        // Absolute UTC deadline – computed once at run start.
        if (ActionDeadlineUtc is not { } deadline) return;
        // The deadline is absolute, so repeated checks cost only a clock read.
        if (DateTime.UtcNow < deadline) return;
        throw CreateTimeoutException();
    }

    /// <summary>
    /// Single construction site for <see cref="LotActionTimeoutException"/>. Reports
    /// the run's entity name captured by <see cref="SnapshotRunLimits"/> and the configured
    /// seconds ceiling; <paramref name="waitingFor"/> is appended when given, and
    /// <paramref name="inner"/> is kept as the InnerException.
    /// </summary>
    internal LotActionTimeoutException CreateTimeoutException(
        string waitingFor = null,
        System.Exception inner = null)
    {
        // The entity name from SnapshotRunLimits wins over ActionName; "(unnamed)" is used only
        // when both are empty.
        var rollupName = !string.IsNullOrEmpty(_runEntityName) ? _runEntityName
                       : !string.IsNullOrEmpty(ActionName) ? ActionName
                       : "(unnamed)";
        var actionKind = _runIsModel ? "Model" : "Action";
        var effectiveSeconds =
            ActionTimeoutSecondsSnapshotted > 0 ? ActionTimeoutSecondsSnapshotted : 30;
        var baseMessage = $"{actionKind} '{rollupName}' exceeded the {effectiveSeconds}s wall-clock limit";
        var message = !string.IsNullOrEmpty(waitingFor)
            ? $"{baseMessage} while waiting for {waitingFor}"
            : baseMessage;
        return inner is null ? new LotActionTimeoutException(message) : new LotActionTimeoutException(message, inner);
    }

    private CancellationTokenSource _runDeadlineCts;

    /// <summary>
    /// The run's wall-clock cancellation token: canceled at the per-run deadline
    /// (ActionDeadlineUtc). Lazily materialized; None when the run has no deadline.
    /// </summary>
    public CancellationToken RunCancellationToken
    {
        get
        {
            if (ActionDeadlineUtc is not { } deadline) return CancellationToken.None;
            if (_runDeadlineCts == null)
            {
                var cts = new CancellationTokenSource();
                var remaining = deadline - DateTime.UtcNow;
                // A deadline that has already passed yields a token that is canceled from the
                // start, so awaiting code stops at once.
                if (remaining <= TimeSpan.Zero)
                {
                    cts.Cancel();
                }
                else if (remaining.TotalMilliseconds < uint.MaxValue - 1)
                {
                    // Longer deadlines exceed the CancellationTokenSource timer range;
                    // the token then stays non-canceling.
                    cts.CancelAfter(remaining);
                }
                // The source is created once per run and reused. ReleaseRunResources disposes it,
                // and a later read after that builds a fresh one.
                _runDeadlineCts = cts;
            }
            return _runDeadlineCts.Token;
        }
    }

    /// <summary>
    /// Max PUBLISH/KEEP writes queued per run before an early flush. Uses the override when set,
    /// otherwise MQTTConfig.MaxPendingMessagesPerClient (default 20000).
    /// </summary>
    internal static int MaxQueuedWrites
    {
        get
        {
            // A positive override takes precedence over configuration; zero or less means the
            // configured value is used.
            if (MaxQueuedWritesOverride <= 0)
            {
                // Math.Max(1, ...) keeps a zero or negative setting from disabling the limit. With
                // 1, every queued write flushes immediately.
                return Math.Max(1, MQTT.Config.MQTTConfig?.MaxPendingMessagesPerClient ?? 20000);
            }
            return MaxQueuedWritesOverride;
        }
    }

    public int EarlyFlushCount { get; private set; }

    public string QueueLimitWarning { get; private set; }

    internal TalroTix.Rules.PublishPayloadContext PublishPayload { get; set; }

    public string GetPublishPayloadText() => PublishPayload?.Text ?? "";

    /// <summary>
    /// PAYLOAD IS &lt;Model&gt;: whether the published payload matches the named model.
    /// </summary>
    public bool PayloadIsModel(string modelName)
    {
        var context = PublishPayload
            ?? throw new InvalidOperationException("PAYLOAD IS <Model> is only evaluated by FOR PublishPayload rules.");
        return context.PayloadIs(modelName);
    }

    public void PublishPayloadDenyEmit(string ruleName, string topic, string message, bool retain, int qos, bool toPublish)
    {
        if (string.IsNullOrEmpty(topic))
        {
            throw new InvalidOperationException("deny handler topic is empty.");
        }
        if (TalroTix.Rules.PublishPayloadGate.IsSysTopic(topic))
        {
            throw new InvalidOperationException("deny handler cannot publish to $SYS (topic '" + topic + "').");
        }
        // Deny handlers must name one concrete topic, so '+' and '#' anywhere in it are rejected
        // before anything is queued.
        if (topic.IndexOf('+') >= 0 || topic.IndexOf('#') >= 0)
        {
            throw new InvalidOperationException("deny handler topic '" + topic + "' contains a wildcard.");
        }

        // The handler is noted as run before queuing, so even a write that later fails counts as
        // handled.
        PublishPayload?.NoteHandlerRan();
        if (toPublish)
        {
            // The PUBLISH path keeps the caller's retain flag.
            PublishAsync(topic, message ?? "", "AC_PublishPayloadDeny", retain, qos, true);
            return;
        }
        // A KEEP always has retain set to true, whatever retain was passed in.
        PublishAsync(topic, message ?? "", "AC_PublishPayloadDeny", true, qos, false);
    }

    public void NotePublishPayloadRuleError(string ruleName, Exception ex)
    {
        PublishPayload?.NoteRuleError(ex);
        TalroTix.Rules.PublishPayloadGate.LogRateLimited(ruleName, "condition", ex.Message);
    }

    public void NotePublishPayloadHandlerError(string ruleName, Exception ex)
    {
        TalroTix.Rules.PublishPayloadGate.LogRateLimited(ruleName, "handler", ex.Message);
    }

    public void PublishBytesAsync(string topic, byte[] payload, string clientId = "", bool retain = false, int qos = 0)
    {
        // A null payload sends nothing; an empty array is still published.
        if (payload is null) return;
        StationRuntime.SendPublishOfTopic(topic, payload, clientId, qos, retain);
    }

    /// <summary>
    /// KEEPS the payload locally without brokering it, and replicates the KEEP to the cluster.
    /// </summary>
    public void StoreTopicPayloadBytesWithoutMqtt(string topic, byte[] payload, string clientId = "")
    {
        // A null or empty topic, or a null or zero-length payload, is ignored without keeping or
        // replicating anything.
        if (string.IsNullOrEmpty(topic) || payload is not { Length: > 0 })
        {
            return;
        }

        // The text view and the raw bytes are both updated. The bytes stay exact even if the UTF-8
        // text is lossy.
        ScriptManager.InjectTopicPayload(topic, Encoding.UTF8.GetString(payload));
        ScriptManager.UpdateTopicPayload(topic, payload, internalTrigger: true, clientId: clientId ?? "");

        ReplicateKeep(topic, payload);
    }

    /// <summary>
    /// Replicate a locally applied KEEP to the rest of the cluster. No-op when no KEEP
    /// listener is registered and replication is inactive.
    /// </summary>
    private static void ReplicateKeep(string topic, byte[] payload)
    {
        // With no listener and no replication there is nothing to stamp, so NoteLocalKeep is
        // skipped.
        if (ScriptManager.KeepWritten is null && !TalroTix.Clustering.Replication.ReplicationManager.IsActive)
        {
            return;
        }

        // The stamp is recorded even when only a local KEEP listener is registered; replication
        // adds the cluster send.
        var stamp = ScriptManager.NoteLocalKeep(topic, payload);
        if (TalroTix.Clustering.Replication.ReplicationManager.IsActive)
        {
            TalroTix.Clustering.Replication.ReplicationManager.ReplicateKeep(topic, payload, stamp);
        }
    }

    /// <summary>
    /// Enqueues a message to send later on script flush.
    /// </summary>
    public void PublishAsync(
        string topic,
        string payload,
        string clientId = "",
        bool retain = false,
        int qos = 0,
        bool toPublish = true)
    {
        var queueBuffer = new QueuedMessage(topic, payload, clientId, retain, qos, toPublish);

        bool reachedLimit;
        lock (_lock)
        {
            if (_publishBuffer is not null)
            {
                _publishBuffer.Add(queueBuffer);
                // Buffered writes do not count toward MaxQueuedWrites and cannot trigger an early
                // flush until CommitPublishBuffer moves them into the queue.
                return;
            }

            _queue.Enqueue(queueBuffer);
            // The last write per topic wins. SendQueued clears this map together with the queue.
            _latestByTopic[topic] = queueBuffer;

            // The limit is checked inside the lock, but the flush runs after the lock is released,
            // so the send work does not hold _lock.
            reachedLimit = _queue.Count >= MaxQueuedWrites;
        }

        if (reachedLimit)
        {
            FlushEarly();
        }
    }

    /// <summary>
    /// Defers queuing of published messages until <see cref="CommitPublishBuffer"/> or
    /// <see cref="DiscardPublishBuffer"/>.
    /// </summary>
    public void BeginPublishBuffer()
    {
        lock (_lock)
        {
            _publishBuffer ??= new List<QueuedMessage>();
        }
    }

    /// <summary>
    /// Moves every buffered message to the queue in append order.
    /// </summary>
    public void CommitPublishBuffer()
    {
        lock (_lock)
        {
            if (_publishBuffer is null) return;
            foreach (var msg in _publishBuffer)
            {
                _queue.Enqueue(msg);
                // Commit also goes through the limit-free path, so a large buffer can push the
                // queue past MaxQueuedWrites until the next flush.
                _latestByTopic[msg.Topic] = msg;
            }
            _publishBuffer = null;
        }
    }

    /// <summary>
    /// Drop the buffered messages without publishing.
    /// </summary>
    public void DiscardPublishBuffer()
    {
        lock (_lock)
        {
            _publishBuffer = null;
        }
    }

    /// <summary>
    /// Sends the queued writes, notes writes left out of the trace, and disposes the
    /// JSON documents parsed during the run.
    /// </summary>
    public void Flush()
    {
        // Safety net in case BeginPublishBuffer was left engaged.
        lock (_lock) _publishBuffer = null;

        // The buffer is cleared first, so writes still buffered at this point are dropped, not
        // sent.
        SendQueued();

        if (IsTracing && _tracedOmitted > 0)
        {
            TracedMessages ??= new List<TalroTix.Helpers.TracePublishRecord>();
            TracedMessages.Add(new TalroTix.Helpers.TracePublishRecord
            {
                topic = "",
                payload = $"...[{_tracedOmitted} more write(s) not listed: trace limit of {MaxTracedWrites} writes / {MaxTracedTotalChars} payload chars]"
            });
            // The omitted count is reset after its summary line is added, so a second Flush does
            // not repeat the note.
            _tracedOmitted = 0;
        }

        // Cached JSON documents are disposed only after sending, and the cache is cleared so that
        // no disposed document is handed out again.
        foreach (var document in _executionJsonDocCache.Values)
        {
            document.Dispose();
        }
        _executionJsonDocCache.Clear();
    }

    /// <summary>
    /// Sends the queued writes right away once the queue reaches <see cref="MaxQueuedWrites"/>,
    /// warning on the first early flush of the run.
    /// </summary>
    private void FlushEarly()
    {
        EarlyFlushCount++;
        // Only the first early flush of a run logs a warning; later ones just send.
        if (EarlyFlushCount == 1)
        {
            QueueLimitWarning =
                $"Action queued {MaxQueuedWrites} PUBLISH/KEEP writes in one run; they were sent before the action ended " +
                $"(none dropped). Writes past the limit go out in batches of that size.";
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "LOT Action Publish Queue",
                $"Action '{ActionName}': {QueueLimitWarning}", TriggeredTopic ?? "");
        }

        SendQueued();
    }

    private void SendQueued()
    {
        // Drain into a local batch so the send work below runs outside the queue lock.
        Queue<QueuedMessage> publishBatch;
        lock (_lock)
        {
            // The batch is copied and the queue cleared under the lock. Writes queued while this
            // batch is being sent go into the next flush and are never lost or sent twice.
            publishBatch = new Queue<QueuedMessage>(_queue);
            _queue.Clear();
            _latestByTopic.Clear();
        }

        if (IsTracing)
        {
            TracedMessages ??= new List<TalroTix.Helpers.TracePublishRecord>(Math.Min(publishBatch.Count, MaxTracedWrites));
            foreach (var entry in publishBatch)
            {
                var fullPayload = entry.Payload ?? "";
                // Each write may use up to MaxTracedPayloadChars of trace budget, limited by what
                // is left of the run total. Example: after 1,040,000 chars traced, remaining =
                // min(16384, 1048576 - 1040000) = 8576.
                var remaining = Math.Min(MaxTracedPayloadChars, MaxTracedTotalChars - _tracedChars);
                // Writes past the count or character limit are not listed, but they are still sent
                // by the loop below.
                if (TracedMessages.Count >= MaxTracedWrites || remaining <= 0)
                {
                    _tracedOmitted++;
                    continue;
                }

                var traceCopy = TalroTix.Helpers.ActionTracer.TruncateForTrace(fullPayload, remaining);
                // The full payload length, up to remaining, is charged to the budget. Once the
                // total reaches MaxTracedTotalChars, every further write is only counted in
                // _tracedOmitted.
                _tracedChars += Math.Min(fullPayload.Length, remaining);
                TracedMessages.Add(new TalroTix.Helpers.TracePublishRecord
                {
                    topic = entry.Topic,
                    payload = traceCopy
                });
            }
        }

        // Map topic → last KEEP message in the batch (toPublish=false), so only the
        // last KEEP per topic is replicated.
        Dictionary<string, QueuedMessage> lastKeepByTopic = null;
        // The map is built only when a KEEP listener or replication exists; otherwise
        // lastKeepByTopic stays null and no KEEP is replicated.
        if (ScriptManager.KeepWritten is not null || TalroTix.Clustering.Replication.ReplicationManager.IsActive)
        {
            foreach (var m in publishBatch)
            {
                if (!m.toPublish)
                {
                    lastKeepByTopic ??= new Dictionary<string, QueuedMessage>();
                    lastKeepByTopic[m.Topic] = m;
                }
            }
        }

        foreach (var message in publishBatch)
        {
            // Check if this message is a PUBLISH (toPublish=true) or KEEP (toPublish=false)
            // For KEEP messages, update the topic variable without publishing to MQTT

            if (message.toPublish)
            {
                // PUBLISH: Store in topic variable and publish to MQTT
                var payload = message.Payload ?? "";
                ScriptManager.InjectTopicPayload(message.Topic, payload);

                StationRuntime.SendPublishOfTopic(
                    message.Topic,
                    payload,
                    message.ClientId,
                    message.Qos,
                    message.Retain
                );
            }
            else
            {

                // KEEP: Store in topic variable WITHOUT publishing (for snapshot purposes)
                ScriptManager.InjectTopicPayload(message.Topic, message.Payload ?? "");

                // Preserve payload bytes for snapshot purposes (binary-safe)
                var payload = System.Text.Encoding.UTF8.GetBytes(message.Payload ?? "");
                ScriptManager.UpdateTopicPayload(message.Topic, payload, internalTrigger: true, clientId: message.ClientId);

                // Replicate only the batch's last KEEP of the topic.
                if (lastKeepByTopic is not null && ReferenceEquals(lastKeepByTopic[message.Topic], message))
                {
                    ReplicateKeep(message.Topic, payload);
                }
            }
        }
    }

    private readonly Dictionary<string, QueuedMessage> _latestByTopic = new();

    /// <summary>
    /// Substitutes the '+' levels of <paramref name="modelTopic"/> with the values the
    /// trigger pattern's wildcards matched in the actual trigger topic. Results are cached.
    /// </summary>
    public string ResolveWildcardTopic(string modelTopic, string triggerPattern, string actualTriggerTopic)
    {
        if (string.IsNullOrWhiteSpace(modelTopic)) return string.Empty;
        if (string.IsNullOrWhiteSpace(triggerPattern)) return modelTopic;
        if (string.IsNullOrWhiteSpace(actualTriggerTopic)) return modelTopic;
        // A model topic without wildcards is returned unchanged and never cached.
        if (modelTopic.IndexOfAny(Wildcards) == -1) return modelTopic;

        // The key joins all three inputs with '|'. The cache is shared and the hit/miss counters
        // use Interlocked, so concurrent runs may read it.
        var cacheKey = $"{modelTopic}|{triggerPattern}|{actualTriggerTopic}";
        if (TopicResolutionCache.TryGetValue(cacheKey, out var cached))
        {
            Interlocked.Increment(ref cacheHits);
            return cached;
        }
        Interlocked.Increment(ref cacheMisses);

        var modelLevels = modelTopic.Split('/');
        var patternLevels = triggerPattern.Split('/');
        var actualLevels = actualTriggerTopic.Split('/');

        // Values matched by the trigger pattern's wildcards, in order.
        var captured = new List<string>(patternLevels.Length);
        for (int i = 0; i < patternLevels.Length; i++)
        {
            var level = patternLevels[i];
            if (level == "+")
            {
                // A '+' beyond the end of the actual topic captures nothing, so later captures
                // shift left.
                if (i < actualLevels.Length) captured.Add(actualLevels[i]);
            }
            else if (level == "#")
            {
                // '#' captures each remaining actual level as a separate value. Example: pattern
                // "a/+/#" on "a/x/y/z" captures [x, y, z], so model "m/+/+" resolves to "m/x/y".
                for (int j = i; j < actualLevels.Length; j++) captured.Add(actualLevels[j]);
                break;
            }
        }

        var builder = new StringBuilder(modelTopic.Length + 16);
        int next = 0;
        for (int i = 0; i < modelLevels.Length; i++)
        {
            if (i > 0) builder.Append('/');
            // A model '+' with no captured value left stays a literal '+' in the result.
            if (modelLevels[i] == "+" && next < captured.Count)
            {
                builder.Append(captured[next]);
                next++;
            }
            else
            {
                builder.Append(modelLevels[i]);
            }
        }

        var resolved = builder.ToString();
        // TryAdd keeps the first stored value if two runs resolve the same key at once; both
        // results are equal.
        TopicResolutionCache.TryAdd(cacheKey, resolved);
        return resolved;
    }

    /// <summary>
    /// Triggers a route mapping with the given payload, forwarding it to another node when the
    /// cluster routes the call there.
    /// </summary>
    public void TriggerRoute(string connectionName, string mapping, dynamic payload)
    {
        // Assigning the dynamic value to a string makes the runtime convert it here. A payload
        // that cannot become a string throws before any forwarding.
        string payloadText = payload;
        if (TalroTix.Clustering.Lot.LotRouteCallRouter.TryForward("trigger", connectionName, mapping, payloadText))
        {
            return;
        }

        TalroTix.Routes.RouteHandler.Trigger(connectionName, mapping, payload);
    }

    public void StoreDataByRoute(string routeName, string tableName, string payload)
    {
        var storeTask = StoreDataByRouteAsync(routeName, tableName, payload);
        WaitWithinDeadline(storeTask, "STORE IN '" + routeName + "'");
        // GetResult rethrows the store's own failure after the bounded wait. Without a deadline,
        // WaitWithinDeadline returns at once and this call blocks until the store finishes.
        storeTask.GetAwaiter().GetResult();
    }

    public void StoreDataByRouteChecked(string routeName, string tableName, string payload,
        Dictionary<string, ModelProvider.ModelField> modelFields = null)
    {
        var storeTask = StoreDataByRouteAsync(routeName, tableName, payload, modelFields);
        WaitWithinDeadline(storeTask, "STORE IN '" + routeName + "'");
        storeTask.GetAwaiter().GetResult();
    }

    private Task StoreFailed(Logger.Level level, string message, string details)
    {
        Logger.LogEventAsync(level, Logger.Outcome.Fail, "StoreDataByRoute", message, details);
        return Task.FromException(new InvalidOperationException(message));
    }

    public Task StoreDataByRouteAsync(string routeName, string tableName, string payload)
        => StoreDataByRouteAsync(routeName, tableName, payload, (Dictionary<string, ModelProvider.ModelField>)null);

    public Task StoreDataByRouteAsync(string routeName, string tableName, string payload,
        Dictionary<string, ModelProvider.ModelField> modelFields)
    {
        // A store forwarded to another node counts as done locally, with no connector or route
        // checks here.
        if (TalroTix.Clustering.Lot.LotRouteCallRouter.TryForward("store", routeName, tableName, payload))
        {
            return Task.CompletedTask;
        }

        try
        {
            // A disabled connector becomes a faulted task and a log entry instead of a synchronous
            // throw, so callers see every failure through the task.
            ThrowIfConnectorDisabled(routeName);
        }
        catch (InvalidOperationException ex)
        {
            return StoreFailed(Logger.Level.Error, ex.Message, "Table: " + tableName);
        }

        var routeType = TalroTix.Routes.RouteHandler.GetRouteType(routeName);
        // The route's model fields are looked up only when the caller supplied none.
        modelFields ??= GetModelFieldsForRoute(routeName);

        if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
        {
            if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var fileRoute))
            {
                return fileRoute.StoreAsync(tableName, payload, modelFields);
            }
            return StoreFailed(Logger.Level.Error, "Route not found: " + routeName,
                "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
        }

        if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("CRATEDB", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("SNOWFLAKE", StringComparison.OrdinalIgnoreCase))
        {
            if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var documentRoute))
            {
                return documentRoute.StoreAsync(tableName, payload, modelFields);
            }
            return StoreFailed(Logger.Level.Error, "Route not found: " + routeName,
                "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
        }

        if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
            routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
        {
            // A synchronous throw from the SQL store is turned into a logged, faulted task, the
            // same as the other route types.
            try
            {
                return TalroTix.Routes.RouteHandler.StoreFromModelAsync(routeName, tableName, payload, modelFields);
            }
            catch (Exception ex)
            {
                return StoreFailed(Logger.Level.Error, "Error storing data in " + routeType + " database: " + ex.Message,
                    $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }
        }

        if (routeType.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
        {
            // A REST route is used only when it resolves to a RESTApiClient; any other storable
            // type is reported as not found.
            if (TalroTix.Routes.RouteHandler.TryGetStorableRoute(routeName, out var restRoute) &&
                restRoute is TalroTix.Routes.DB.RESTApiClient restClient)
            {
                return restClient.StoreAsync(tableName, payload, modelFields);
            }
            return StoreFailed(Logger.Level.Error, "Route not found: " + routeName,
                "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
        }

        // An empty or "UNKNOWN" type means the route name did not resolve; any other unmatched
        // type exists but cannot store, and both are logged as warnings.
        return StoreFailed(Logger.Level.Warning,
            string.IsNullOrEmpty(routeType) || routeType == "UNKNOWN"
                ? "Route not found: " + routeName
                : "Unsupported route type for storage: " + routeType,
            $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
    }
}
