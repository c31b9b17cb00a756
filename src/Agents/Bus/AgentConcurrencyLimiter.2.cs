using System.Collections.Concurrent;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Caps how many tasks run at once per agent: in-flight tasks are reserved with
/// compare-and-swap, so two arrivals cannot both take the last free slot, and
/// releasing a slot lets a locally queued call claim it. A reserved slot is released
/// when the task stops running, whatever the reason - success, failure, cancellation,
/// or crash - so a single bad task can never wedge an agent.
/// </summary>
public sealed class AgentConcurrencyLimiter
{
    public const int DefaultMaxInFlightPerAgent = 4;
    public const int DefaultQueueSize = 64;

    /// <summary>How long a queued call waits for a slot unless it brings a deadline of its own.</summary>
    public static readonly TimeSpan DefaultQueueTimeout = TimeSpan.FromSeconds(60);

    private readonly int _maxInFlightPerAgent;
    private readonly ConcurrentDictionary<string, (int Size, TimeSpan Timeout)> _queues = new(StringComparer.Ordinal);
    /// <summary>
    /// Count of callers now waiting per agent; it rises before the queue-full check and falls in
    /// the finally, so a refused caller never leaves its increment behind.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _queued = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared signal per agent for all its waiters; it is removed before being completed, so
    /// the next waiter creates a fresh one instead of reusing a finished signal.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _released = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-agent overrides set by SetLimit; an agent with no entry uses the constructor's limit.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _limits = new(StringComparer.Ordinal);

    public AgentConcurrencyLimiter(int maxInFlightPerAgent)
    {
        _maxInFlightPerAgent = EnsurePositive(maxInFlightPerAgent, nameof(maxInFlightPerAgent));
    }

    /// <summary>The current in-flight limit for an agent - its override when one is set, otherwise the default.</summary>
    public int Limit(string agentName) =>
        _limits.TryGetValue(agentName, out var limit) ? limit : _maxInFlightPerAgent;

    /// <summary>Overrides one agent's in-flight limit at runtime, without a restart (used by the resource policy). Queued calls claim slots freed by the change.</summary>
    public void SetLimit(string agentName, int limit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        _limits[agentName] = EnsurePositive(limit, nameof(limit));
        WakeWaiters(agentName);
    }

    /// <summary>Sets one agent's local queue: how many callers may wait once its in-flight limit is reached, and how long each may wait (<see cref="TimeSpan.Zero"/> or a negative value disables queueing).</summary>
    public void SetQueue(string agentName, int size, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        // A negative size is stored as 0 and a negative timeout as zero, and either of those turns
        // queueing off in ReserveQueuedAsync.
        _queues[agentName] = (Math.Max(0, size), timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
    }

    /// <summary>The agent's local queue as set by <see cref="SetQueue"/>: size and how long a caller may wait by default. The default size when never set; queueing is bounded whether or not the node declared a queue.</summary>
    public (int Size, TimeSpan Timeout) Queue(string agentName) =>
        _queues.TryGetValue(agentName, out var queue) ? queue : (DefaultQueueSize, DefaultQueueTimeout);

    /// <summary>How many callers are currently waiting for a slot in an agent's local queue.</summary>
    public int Queued(string agentName) => _queued.TryGetValue(agentName, out var queued) ? queued : 0;

    /// <summary>
    /// Waits in the agent's local queue for a slot instead of refusing - the same wait a remote caller
    /// gets when it asked to queue - and hands back the held slot. A second tuple member carries the
    /// refusal message when no slot could be reserved (the queue is full, queueing is disabled, or the
    /// timeout or cancellation ran out first); it is ownership of the caller after that to refuse or
    /// fail the call and say why.
    /// </summary>
    public async Task<(IDisposable? Slot, string? Message)> ReserveQueuedAsync(
        string agentName,
        TimeSpan? timeoutOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Fast path: a free slot is taken without joining the queue or touching the waiter count.
        if (TryReserve(agentName, out var slot))
            return (slot, null);

        var (size, timeout) = Queue(agentName);
        var wait = timeoutOverride ?? timeout;
        var limit = Limit(agentName);
        // Queueing is off, so the caller is refused at once rather than being made to wait for
        // nothing.
        if (size <= 0 || wait <= TimeSpan.Zero)
            return (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight).");

        // The increment returns this caller's position; with size 64, the 65th concurrent waiter
        // sees 65 and is refused.
        var position = _queued.AddOrUpdate(agentName, 1, (_, queued) => queued + 1);
        try
        {
            if (position > size)
                return (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight, queue full at {size}).");

            // The linked source ends the wait at whichever comes first, the caller's token or the
            // queue timeout.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timer.CancelAfter(wait);

            while (true)
            {
                // Grab the release signal before retrying, so a slot freed in between cannot be missed.
                var signal = _released.GetOrAdd(
                    agentName,
                    _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
                // This is a retry after the signal was taken; a Release that ran before it has
                // already completed or removed that signal, so its wake-up is not lost.
                if (TryReserve(agentName, out slot))
                    return (slot, null);

                try
                {
                    await signal.Task.WaitAsync(timer.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only the caller's own token counts as a cancellation; every other way out of
                    // the wait is reported as a timeout.
                    return cancellationToken.IsCancellationRequested
                        ? (null, $"Call to agent '{agentName}' was canceled while queued.")
                        : (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight); waited {wait.TotalSeconds:0.#}s in queue.");
                }
            }
        }
        finally
        {
            _queued.AddOrUpdate(agentName, 0, (_, queued) => Math.Max(0, queued - 1));
        }
    }

    public int InFlight(string agentName) => _inFlight.TryGetValue(agentName, out var value) ? value : 0;

    /// <summary>Reserves a slot without waiting. The slot must be disposed once the task finishes, whatever the outcome.</summary>
    public bool TryReserve(string agentName, out IDisposable? slot)
    {
        while (true)
        {
            // GetOrAdd can put back an entry that Release has just removed, so the compare below
            // always works against a key that exists.
            var current = _inFlight.GetOrAdd(agentName, 0);
            // The limit is read again on each pass, so a lowered limit applies to the very next
            // attempt.
            if (current >= Limit(agentName))
            {
                slot = null;
                return false;
            }

            // Compare-and-swap: the increment only succeeds if no one else changed the count since
            // it was read, and otherwise the loop tries again.
            if (_inFlight.TryUpdate(agentName, current + 1, current))
            {
                slot = new Slot(this, agentName);
                return true;
            }
            // Another arrival won the race for this slot - look again.
        }
    }

    private static int EnsurePositive(int limit, string parameterName)
    {
        if (limit <= 0)
            throw new ArgumentOutOfRangeException(parameterName, "The in-flight limit must be positive.");
        return limit;
    }

    private void Release(string agentName)
    {
        // Floored at zero so an extra release cannot push the count negative.
        var remaining = _inFlight.AddOrUpdate(agentName, 0, (_, current) => Math.Max(0, current - 1));
        if (remaining == 0)
            _inFlight.TryRemove(new KeyValuePair<string, int>(agentName, 0));   // drop our own zero entry, keep any count another arrival added since

        WakeWaiters(agentName);
    }

    /// <summary>Signals any queued callers for the agent that capacity may have freed up - they re-check under compare-and-swap, so a spurious wake-up is harmless.</summary>
    private void WakeWaiters(string agentName)
    {
        if (_released.TryRemove(agentName, out var signal))
            signal.TrySetResult();
    }

    private sealed class Slot(AgentConcurrencyLimiter owner, string agentName) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            // Disposing twice releases only once, so a slot cannot free capacity it does not hold.
            if (_released) return;
            _released = true;
            owner.Release(agentName);
        }
    }
}
