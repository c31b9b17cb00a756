using System.Collections.Concurrent;

namespace TalroTix.Agents.Bus;

/// <summary>
/// Bounds how many calls may be in flight to a single named agent at once.
/// </summary>
/// <remarks>
/// Callers past the limit wait in a per-agent queue with a bounded depth and timeout. The counts are held per instance, so they are
/// local to the process that owns the limiter.
/// </remarks>
public sealed class AgentConcurrencyLimiter
{
	/// <summary>The in-flight cap an agent gets until a limit is set for it.</summary>
	public const int DefaultMaxInFlightPerAgent = 4;

	/// <summary>
	/// The default queue depth: 64 callers.
	/// </summary>
	public const int DefaultQueueSize = 64;

	/// <summary>The default queue timeout: 60 seconds.</summary>
	public static readonly TimeSpan DefaultQueueTimeout = TimeSpan.FromSeconds(60);

	/// <summary>
	/// Per-agent queue — depth and timeout — keyed by the agent name. Populated by
	/// <see cref="SetQueue"/>; missing entries fall back to the defaults.
	/// </summary>
	private readonly ConcurrentDictionary<string, (int Size, TimeSpan Timeout)> _queues = new(StringComparer.Ordinal);

	/// <summary>
	/// How many callers are waiting — queued for a slot — per agent.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> _queued = new(StringComparer.Ordinal);

	/// <summary>
	/// The current wake-up signal per agent, completed by a release or a limit change — see <see cref="ReserveQueuedAsync"/>.
	/// </summary>
	private readonly ConcurrentDictionary<string, TaskCompletionSource> _released = new(StringComparer.Ordinal);

	private readonly ConcurrentDictionary<string, int> _inFlight = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, int> _limits = new(StringComparer.Ordinal);
	private readonly int _maxInFlightPerAgent;

	/// <summary>Fires after a slot is released for the named agent.</summary>
	public Action<string>? Released { get; set; }

	public AgentConcurrencyLimiter(int maxInFlightPerAgent)
	{
		_maxInFlightPerAgent = EnsurePositive(maxInFlightPerAgent, nameof(maxInFlightPerAgent));
	}

	/// <summary>The in-flight cap currently applied to the named agent.</summary>
	public int Limit(string agentName)
	{
		return _limits.TryGetValue(agentName, out var limit) ? limit : _maxInFlightPerAgent;
	}

	/// <summary>Applies a new cap to the named agent.</summary>
	public void SetLimit(string agentName, int limit)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
		_limits[agentName] = EnsurePositive(limit, nameof(limit));

		// A raised limit must take effect for callers already waiting, not just for new ones. A lowered limit wakes nobody
		// that can then reserve — the next releases re-evaluate.
		WakeWaiters(agentName);
	}

	/// <summary>Sets the pending-call queue for the named agent: <paramref name="size"/> callers at most, each waiting <paramref name="timeout"/> at the most. <c>0</c> disables queueing.</summary>
	public void SetQueue(string agentName, int size, TimeSpan timeout)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
		_queues[agentName] = (Math.Max(0, size), timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
	}

	/// <summary>The queue currently applied to the named agent — depth and timeout — falling back to the defaults when the agent has none.</summary>
	public (int Size, TimeSpan Timeout) Queue(string agentName)
	{
		return _queues.TryGetValue(agentName, out var queue) ? queue : (DefaultQueueSize, DefaultQueueTimeout);
	}

	/// <summary>How many callers are currently waiting for a slot on the named agent.</summary>
	public int Queued(string agentName)
	{
		return _queued.TryGetValue(agentName, out var count) ? count : 0;
	}

	/// <summary>
	/// Reserves a slot for the named agent, waiting in its queue when the limit is reached instead of refusing at once.
	/// </summary>
	/// <returns>
	/// The slot — or <c>null</c>, with a rejection message naming why there was none: the queue was full, the queue timeout ran
	/// out, or the caller went away while waiting.
	/// </returns>
	/// <remarks>
	/// Each iteration waits on the agent's <em>current</em> completion source rather than a snapshot taken once, and rechecks for a
	/// slot after subscribing, so a release between the check and the wait is not lost. With every slot held the iteration simply parks.
	/// </remarks>
	public async Task<(IDisposable? Slot, string? Rejection)> ReserveQueuedAsync(
		string agentName,
		TimeSpan? timeoutOverride = null,
		CancellationToken cancellationToken = default)
	{
		// Uncontended — the overwhelming case — costs nothing beyond the reservation it always was.
		if (TryReserve(agentName, out var slot))
		{
			return (slot, null);
		}

		var (size, timeout) = Queue(agentName);
		timeout = timeoutOverride ?? timeout;
		var limit = Limit(agentName);
		// A queue of size 0 or a non-positive timeout, including an override of zero, refuses at
		// once when no slot is free.
		if (size <= 0 || timeout <= TimeSpan.Zero)
		{
			return (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight).");
		}

		// Counted in before the depth check, so a refused caller also passes through the finally
		// below and the count stays balanced.
		var depth = _queued.AddOrUpdate(agentName, 1, (_, current) => current + 1);
		try
		{
			// Example: size 64 lets callers 1 through 64 wait and refuses the 65th.
			if (depth > size)
			{
				return (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight, queue full at {size}).");
			}

			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			deadline.CancelAfter(timeout);

			while (true)
			{
				// Subscribing before the recheck closes the gap: a release after this line
				// completes this very source, and a release before it shows in TryReserve.
				var wake = _released.GetOrAdd(agentName, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
				if (TryReserve(agentName, out slot))
				{
					return (slot, null);
				}

				try
				{
					await wake.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					// Told apart because a caller that walked away and an agent that stayed busy are not the same story.
					return cancellationToken.IsCancellationRequested
						? (null, $"Call to agent '{agentName}' was canceled while queued.")
						: (null, $"Agent '{agentName}' is busy ({limit}/{limit} tasks in flight); waited {timeout.TotalSeconds:0.#}s in queue.");
				}
			}
		}
		finally
		{
			// Floored at zero, matching Release; an emptied entry is kept here rather than
			// removed.
			_queued.AddOrUpdate(agentName, 0, (_, current) => Math.Max(0, current - 1));
		}
	}

	// The number of callers currently holding a concurrency slot on the named agent.
	public int InFlight(string agentName)
	{
		return _inFlight.TryGetValue(agentName, out var count) ? count : 0;
	}

	/// <summary>
	/// Takes a slot — never blocks, and waits for none.
	/// </summary>
	/// <remarks>
	/// A call that cannot have a slot now is the caller's to queue or to refuse, and this is also the check
	/// <see cref="ReserveQueuedAsync"/> loops on after being woken.
	/// </remarks>
	public bool TryReserve(string agentName, out IDisposable? slot)
	{
		// Compare-and-swap: concurrent callers that read the same in-flight value cannot all pass the limit check and all
		// increment. The CAS retries on a losing race instead.
		int expected;
		do
		{
			// GetOrAdd recreates the zero entry Release may have removed, so TryUpdate has a value
			// to compare against.
			expected = _inFlight.GetOrAdd(agentName, 0);
			// The limit is re-read each pass, so a lowered limit can leave in-flight above it
			// until enough slots are released.
			if (expected >= Limit(agentName))
			{
				slot = null;
				return false;
			}
		}
		while (!_inFlight.TryUpdate(agentName, expected + 1, expected));

		slot = new Slot(this, agentName);
		return true;
	}

	private static int EnsurePositive(int limit, string parameterName)
	{
		if (limit <= 0)
		{
			throw new ArgumentOutOfRangeException(parameterName, "The in-flight limit must be positive.");
		}

		return limit;
	}

	private void Release(string agentName)
	{
		// AddOrUpdate with 0 also covers a release after the entry was removed, leaving zero
		// instead of going negative.
		var after = _inFlight.AddOrUpdate(agentName, 0, (_, current) => Math.Max(0, current - 1));

		// Floor at zero: a stray extra release must not leave the count negative.
		if (after == 0)
		{
			// A parked zero reads identically to no entry, and TryReserve recreates it on demand — keeping it would grow the dictionary
			// by one entry for every distinct agent name a caller ever used.
			_inFlight.TryRemove(new KeyValuePair<string, int>(agentName, 0));
		}

		// After the count, so the woken caller's recheck sees it: waking first would let it find the agent still busy and go back
		// to sleep until the next release.
		WakeWaiters(agentName);

		// Invoked on the releasing thread after waiters are woken; an exception from it propagates
		// out of Dispose.
		Released?.Invoke(agentName);
	}

	private void WakeWaiters(string agentName)
	{
		// Completes whatever source is current, then retires it: every iteration re-reads through GetOrAdd, so the next wait
		// subscribes to a fresh one and nothing that arrives afterwards is lost to a source that has already fired.
		if (_released.TryRemove(agentName, out var wake))
		{
			wake.TrySetResult();
		}
	}

	/// <summary>Handle for one reserved in-flight slot. Idempotent dispose so callers can wrap it in <c>using</c> without
	/// worrying about double-release on error paths.</summary>
	private sealed class Slot : IDisposable
	{
		private AgentConcurrencyLimiter _owner;
		private string _agentName;
		private bool _released;

		public Slot(AgentConcurrencyLimiter owner, string agentName)
		{
			_owner = owner;
			_agentName = agentName;
		}

		public void Dispose()
		{
			// Unsynchronised flag: disposing the same slot from two threads at once can release
			// twice, which Release's zero floor absorbs.
			if (_released)
			{
				return;
			}

			_released = true;
			_owner.Release(_agentName);
		}
	}
}
