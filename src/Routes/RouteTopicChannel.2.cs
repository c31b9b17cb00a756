/*
 * Queues topic updates for one background consumer through a bounded channel, and admits each
 * update only while every route it names is under its in-flight limit. EnqueueAsync first reserves
 * a slot in each admission's per-route counter, then tries a non-blocking write; if the channel is
 * full it waits up to the policy's budget or sheds the update. Start runs one consumer that calls
 * the handler for each update and then releases the same admissions, so route counters cover an
 * update from enqueue until handling ends. Sheds and saturation raise a callback, throttled to
 * once per interval for each reason.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace TalroTix.Routes;

/// <summary>Per-route admission limit carried with a queued update.</summary>
internal readonly struct RouteAdmission
{
    public readonly string RouteName;
    /// <summary>
    /// A capacity of int.MaxValue means unlimited: TryReserve then only counts the update and never
    /// refuses it.
    /// </summary>
    public readonly int Capacity;

    public RouteAdmission(string routeName, int capacity)
    {
        // A null route name is stored as the empty name, so it shares one counter with other
        // unnamed admissions.
        RouteName = routeName ?? string.Empty;
        Capacity = capacity;
    }
}

/// <summary>
/// Bounded single-reader channel that feeds topic updates to the route
/// processor, with per-route in-flight limits and overload shedding.
/// </summary>
internal sealed class RouteTopicChannel
{
    public const int DefaultCapacity = 100000;
    public const int MinCapacity = 1024;
    public const long WarnIntervalMs = 5000L;

    /// <summary>
    /// The plain Enqueue uses this one unlimited admission under the empty route name, so its
    /// updates are counted but never refused by route budget.
    /// </summary>
    private static readonly RouteAdmission[] DefaultAdmissions =
    [
        new RouteAdmission(string.Empty, int.MaxValue)
    ];

    private readonly int _capacity;
    private readonly Channel<RouteTopicUpdate> _channel;
    /// <summary>
    /// Holds one last-warning timestamp per saturation reason, indexed by the reason's integer
    /// value, so each reason is throttled on its own.
    /// </summary>
    private readonly long[] _lastWarnTicks = new long[2];
    /// <summary>
    /// Holds the in-flight counter for each route name, created on first use by SlotFor. The
    /// counters are boxed so Interlocked can update them in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, StrongBox<int>> _inFlight =
        new(StringComparer.Ordinal);

    private long _enqueued;
    private long _processed;
    private long _shed;
    private long _saturatedWaits;
    private int _started;
    private Task? _consumer;
    private Action<string, RouteChannelSaturationReason>? _onSaturated;

    public RouteTopicChannel(int capacity)
    {
        _capacity = capacity;
        _channel = Channel.CreateBounded<RouteTopicUpdate>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    }

    public int Capacity => _capacity;

    public long EnqueuedCount => Interlocked.Read(ref _enqueued);

    public long ProcessedCount => Interlocked.Read(ref _processed);

    /// <summary>Number of queued updates, or -1 when the reader cannot count.</summary>
    public int PendingCount => _channel.Reader.CanCount ? _channel.Reader.Count : -1;

    public long DroppedCount => Interlocked.Read(ref _shed);

    public long SaturatedWaitCount => Interlocked.Read(ref _saturatedWaits);

    /// <summary>
    /// Falls back to the default when the text is not a positive integer, and raises small values
    /// to the minimum: "500" gives 1024, "0" or "abc" gives 100000, "200000" stays 200000.
    /// </summary>
    public static int ResolveCapacity(string raw)
    {
        if (int.TryParse(raw, out var capacity) && capacity > 0)
        {
            return Math.Max(MinCapacity, capacity);
        }

        return DefaultCapacity;
    }

    /// <summary>
    /// Compares elapsed milliseconds with the interval: last 1000, now 6000 and interval 5000 gives
    /// 5000 &gt;= 5000, so a warning is due.
    /// </summary>
    public static bool ShouldWarn(long lastTicks, long nowTicks, long intervalMs)
        => nowTicks - lastTicks >= intervalMs;

    public int InFlightFor(string routeName)
        => Volatile.Read(ref SlotFor(routeName).Value);

    /// <summary>
    /// The returned ValueTask is discarded, so when the channel is full the slow-path wait keeps
    /// running in the background and the caller never sees its outcome.
    /// </summary>
    public void Enqueue(string topic, byte[] payload, bool internalTrigger, string clientId)
    {
        _ = EnqueueAsync(topic, payload, internalTrigger, clientId, OverloadPolicy.Default, DefaultAdmissions);
    }

    /// <summary>
    /// Builds a single admission from the policy's route name and capacity.
    /// </summary>
    public ValueTask EnqueueAsync(
        string topic,
        byte[] payload,
        bool internalTrigger,
        string clientId,
        OverloadPolicy policy)
        => EnqueueAsync(
            topic,
            payload,
            internalTrigger,
            clientId,
            policy,
            [new RouteAdmission(policy.RouteName, policy.Capacity)]);

    public ValueTask EnqueueAsync(
        string topic,
        byte[] payload,
        bool internalTrigger,
        string clientId,
        OverloadPolicy policy,
        RouteAdmission[] admissions)
    {
        // Without admissions the update is still bounded by the policy's own route budget.
        if (admissions == null || admissions.Length == 0)
        {
            admissions = [new RouteAdmission(policy.RouteName, policy.Capacity)];
        }

        // Reservation is all-or-nothing: TryReserveAll reports how many slots it took before the
        // first refusal, and exactly those are released again before the update is shed.
        if (!TryReserveAll(admissions, out var reserved))
        {
            ReleaseAll(admissions, reserved);
            Shed(policy, RouteChannelSaturationReason.RouteBudgetExceeded);
            return default;
        }

        var update = new RouteTopicUpdate(topic, payload, internalTrigger, clientId, policy.RouteName, admissions);
        // Fast path: a write that succeeds at once completes synchronously, with no allocation for
        // the returned ValueTask.
        if (_channel.Writer.TryWrite(update))
        {
            Interlocked.Increment(ref _enqueued);
            return default;
        }

        // The route slots stay reserved while waiting for space; SlowEnqueueAsync releases them if
        // the write gives up.
        return SlowEnqueueAsync(update, policy);
    }

    public void Start(
        Action<string, byte[], bool, string> process,
        Action<string, RouteChannelSaturationReason> onSaturated)
    {
        // The callback is stored before the started check, so a repeated Start still replaces the
        // callback but never launches a second consumer.
        Volatile.Write(ref _onSaturated, onSaturated);
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            return;
        }

        _consumer = Task.Run(async () =>
        {
            // The channel has a single reader, so updates are handled one at a time in channel
            // order.
            await foreach (var update in _channel.Reader.ReadAllAsync())
            {
                try
                {
                    process(update.Topic, update.Payload, update.InternalTrigger, update.ClientId);
                }
                catch
                {
                    // A failing handler must not stop the consumer.
                }
                finally
                {
                    Interlocked.Increment(ref _processed);
                    // Counting and releasing in finally keeps route counters balanced even when
                    // the handler throws.
                    ReleaseAll(update.Admissions);
                }
            }
        });
    }

    /// <summary>
    /// Test helper that takes one queued update directly, without the consumer.
    /// </summary>
    internal bool TryReadForTest(out RouteTopicUpdate item)
        => _channel.Reader.TryRead(out item!);

    internal void SetOnSaturatedForTest(Action<string, RouteChannelSaturationReason> onSaturated)
        => Volatile.Write(ref _onSaturated, onSaturated);

    private StrongBox<int> SlotFor(string routeName)
        => _inFlight.GetOrAdd(routeName ?? string.Empty, _ => new StrongBox<int>(0));

    /// <summary>
    /// Unlimited capacity skips the limit check. Otherwise the compare-and-swap loop retries until
    /// it moves the counter up by one without passing the limit: with capacity 2 and counter 1 it
    /// sets 2 and succeeds, and the next caller sees 2 and is refused.
    /// </summary>
    private static bool TryReserve(StrongBox<int> slot, int capacity)
    {
        if (capacity == int.MaxValue)
        {
            Interlocked.Increment(ref slot.Value);
            return true;
        }

        int current;
        do
        {
            current = Volatile.Read(ref slot.Value);
            if (current >= capacity)
            {
                return false;
            }
        }
        while (Interlocked.CompareExchange(ref slot.Value, current + 1, current) != current);

        return true;
    }

    /// <summary>
    /// On failure, reserved is the index of the admission that was refused, which is also how many
    /// slots were taken.
    /// </summary>
    private bool TryReserveAll(RouteAdmission[] admissions, out int reserved)
    {
        reserved = 0;
        while (reserved < admissions.Length)
        {
            if (!TryReserve(SlotFor(admissions[reserved].RouteName), admissions[reserved].Capacity))
            {
                return false;
            }
            reserved++;
        }

        return true;
    }

    private void ReleaseAll(RouteAdmission[] admissions, int count)
    {
        for (var i = 0; i < count; i++)
        {
            Interlocked.Decrement(ref SlotFor(admissions[i].RouteName).Value);
        }
    }

    private void ReleaseAll(RouteAdmission[] admissions)
        => ReleaseAll(admissions, admissions != null ? admissions.Length : 0);

    /// <summary>
    /// A wait budget of 0 sheds at once, a negative budget waits with no timeout, and a positive
    /// budget cancels the wait after that many milliseconds.
    /// </summary>
    private async ValueTask SlowEnqueueAsync(RouteTopicUpdate item, OverloadPolicy policy)
    {
        var waitBudgetMs = policy.WaitBudgetMs;
        var admissions = item.Admissions;
        MaybeWarnSaturated(policy.RouteName, RouteChannelSaturationReason.ChannelSaturated);

        if (waitBudgetMs == 0)
        {
            ReleaseAll(admissions);
            // Drops references to the topic, payload and client id of a shed update.
            item.ClearShedPayload();
            Shed(policy, RouteChannelSaturationReason.ChannelSaturated);
            return;
        }

        Interlocked.Increment(ref _saturatedWaits);
        using var cts = waitBudgetMs < 0 ? null : new CancellationTokenSource(waitBudgetMs);
        try
        {
            await _channel.Writer.WriteAsync(item, cts?.Token ?? default).ConfigureAwait(false);
            Interlocked.Increment(ref _enqueued);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException)
        {
            ReleaseAll(admissions);
            item.ClearShedPayload();
            Shed(policy, RouteChannelSaturationReason.ChannelSaturated);
        }
    }

    private void Shed(in OverloadPolicy policy, RouteChannelSaturationReason reason)
    {
        Interlocked.Increment(ref _shed);
        MaybeWarnSaturated(policy.RouteName, reason);
    }

    private void MaybeWarnSaturated(string routeName, RouteChannelSaturationReason reason)
    {
        var onSaturated = Volatile.Read(ref _onSaturated);
        if (onSaturated == null)
        {
            return;
        }

        var now = Environment.TickCount64;
        var slot = (int)reason;
        // The compare-and-swap on the timestamp lets only one concurrent caller claim each
        // interval, so simultaneous sheds raise one callback.
        var last = Interlocked.Read(ref _lastWarnTicks[slot]);
        if (ShouldWarn(last, now, WarnIntervalMs)
            && Interlocked.CompareExchange(ref _lastWarnTicks[slot], now, last) == last)
        {
            try
            {
                onSaturated(routeName, reason);
            }
            catch
            {
                // Warning callbacks must not affect enqueueing.
            }
        }
    }
}

/// <summary>One queued topic update together with its route admissions.</summary>
internal sealed class RouteTopicUpdate
{
    public string Topic;
    public byte[] Payload;
    public bool InternalTrigger;
    public string ClientId;
    public string RouteName;
    public RouteAdmission[] Admissions;

    public RouteTopicUpdate(
        string topic,
        byte[] payload,
        bool internalTrigger,
        string clientId,
        string routeName = "",
        RouteAdmission[]? admissions = null)
    {
        Topic = topic;
        Payload = payload;
        InternalTrigger = internalTrigger;
        ClientId = clientId;
        RouteName = routeName ?? string.Empty;
        // Without explicit admissions the update holds one unlimited slot under its own route
        // name, which the consumer releases after handling.
        Admissions = admissions ?? [new RouteAdmission(RouteName, int.MaxValue)];
    }

    public void ClearShedPayload()
    {
        Topic = null!;
        Payload = null!;
        ClientId = null!;
    }
}
