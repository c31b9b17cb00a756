using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TalroTix.Routes;

/// <summary>Per-route explicit admission reservation. Shared route budgets reserve more than one entry.</summary>
internal readonly struct RouteAdmission
{
    public readonly string RouteName;
    public readonly int Capacity;
    public RouteAdmission(string routeName, int capacity)
    {
        // A null name is folded to "" so it shares the same occupancy slot key.
        RouteName = routeName ?? string.Empty;
        Capacity = capacity;
    }
}

/// <summary>One queued upstream publish captured for an enabled watching/polling route.</summary>
internal sealed class RouteTopicUpdate
{
    public string? Topic;
    public byte[]? Payload;
    public bool InternalTrigger;
    public string? ClientId;

    /// <summary>Upstream MQTT QoS, clamped to 0..2; <c>0</c> when the caller did not supply it.</summary>
    public byte Qos;

    /// <summary>Whether the upstream PUBLISH carried retain=true; <c>false</c> when the caller did not supply it.</summary>
    public bool Retain;

    /// <summary>
    /// The route that owns this item. Default (<c>""</c>) is the route-agnostic sentinel used by the watch
    /// admission path.
    /// </summary>
    public string RouteName;

    /// <summary>
    /// Exact admission plan captured at enqueue. Route budgets reserve more than one entry.
    /// </summary>
    public RouteAdmission[] Admissions;

    public RouteTopicUpdate(string topic, byte[] payload, bool internalTrigger, string clientId, string routeName = "", RouteAdmission[] admissions = null, int qos = 0, bool retain = false)
    {
        // Clamping before the byte cast keeps the value valid: 5 becomes 2, and -1 becomes 0.
        Qos = (byte)Math.Clamp(qos, 0, 2);
        Retain = retain;
        Topic = topic;
        Payload = payload;
        InternalTrigger = internalTrigger;
        ClientId = clientId;
        RouteName = routeName ?? string.Empty;
        // With no plan, the item holds one unbounded reservation on its own route name. The
        // consumer still increments and decrements that slot.
        Admissions = admissions ?? [new RouteAdmission(RouteName, int.MaxValue)];
    }

    /// <summary>
    /// Releases this item's payload references so a shed item does not pin a large PUBLISH; admission accounting
    /// needs only the route name, not the body.
    /// </summary>
    public void ClearShedPayload()
    {
        // RouteName and Admissions are kept, because releasing the reservation still needs them
        // after the body is dropped.
        Topic = null;
        Payload = null;
        ClientId = null;
    }
}

/// <summary>
/// Bounded queue between one route's upstream subscription and its single rule-cascade consumer.
/// Updates that cannot be admitted are shed and counted.
/// </summary>
internal sealed class RouteTopicChannel
{
    /// <summary>Upper bound used when a Connection carries no (or an unparsable) <c>capacity</c> argument.</summary>
    public const int DefaultCapacity = 100000;

    /// <summary>Smallest capacity returned for a positive <c>capacity</c> argument.</summary>
    public const int MinCapacity = 1024;

    /// <summary>Minimum interval between repeated saturation <c>Warn</c> logs for the same route and reason.</summary>
    public const long WarnIntervalMs = 5000;

    private readonly int _capacity;
    private readonly Channel<RouteTopicUpdate> _channel;
    private long _enqueued;
    private long _processed;
    private long _shed;
    private long _saturatedWaits;
    private int _started;
    private Task _consumer;
    private Action<string, RouteChannelSaturationReason> _onSaturated;

    /// <summary>
    /// Parses a capacity argument; non-positive or unparsable values fall back to <see cref="DefaultCapacity"/>.
    /// </summary>
    public static int ResolveCapacity(string raw)
    {
        // "500" gives 1024, "200000" stays 200000, and "0", "-3" or "abc" give 100000.
        return int.TryParse(raw, out var value) && value > 0
            ? Math.Max(MinCapacity, value)
            : DefaultCapacity;
    }

    /// <summary>
    /// Per-admission-key occupancy counter, created on first use. The consumer releases every key reserved for an
    /// item once its rule cascade has finished.
    /// </summary>
    private StrongBox<int> SlotFor(string routeName)
    {
        return _inFlight.GetOrAdd(routeName ?? string.Empty, static _ => new StrongBox<int>(0));
    }

    /// <summary>Current queued-plus-processing PUBLISH count for <paramref name="routeName"/>.</summary>
    public int InFlightFor(string routeName)
    {
        // This includes items still being processed, because the consumer releases only after the
        // processor returns.
        return Volatile.Read(ref SlotFor(routeName).Value);
    }

    /// <summary>
    /// Indexed by (int)reason, so each saturation reason is rate-limited independently.
    /// </summary>
    private readonly long[] _lastWarnTicks = new long[2];
    private readonly ConcurrentDictionary<string, StrongBox<int>> _inFlight = new(StringComparer.Ordinal);

    public RouteTopicChannel(int capacity)
    {
        _capacity = capacity;
        // With Wait mode, TryWrite returns false when full instead of dropping items silently.
        // With synchronous continuations disabled, a writer never runs the consumer inline.
        _channel = Channel.CreateBounded<RouteTopicUpdate>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    }

    /// <summary>Maximum number of in-flight PUBLISHes held for this route.</summary>
    public int Capacity => _capacity;

    /// <summary>Total updates accepted into the channel (i.e. not shed at admission).</summary>
    public long EnqueuedCount => Interlocked.Read(ref _enqueued);

    /// <summary>Total updates that have finished processing through the rule cascade.</summary>
    public long ProcessedCount => Interlocked.Read(ref _processed);

    /// <summary>PUBLISHes currently held by the bounded channel and not yet admitted into the rule cascade.</summary>
    public int PendingCount => _channel.Reader.CanCount ? _channel.Reader.Count : -1;

    /// <summary>Total updates shed because the per-route bound was full.</summary>
    public long DroppedCount => Interlocked.Read(ref _shed);

    /// <summary>Enqueues that found the channel full and waited for capacity.</summary>
    public long SaturatedWaitCount => Interlocked.Read(ref _saturatedWaits);

    /// <summary>
    /// Enqueues with the default policy and the unbounded watch-path admission plan, without awaiting.
    /// </summary>
    public void Enqueue(string topic, byte[] payload, bool internalTrigger, string clientId)
        => EnqueueAsync(topic, payload, internalTrigger, clientId, OverloadPolicy.Default, DefaultAdmissions, 0, false);

    /// <summary>
    /// Captures one PUBLISH. When the bounded channel is full, the call waits up to the policy's wait budget for the
    /// route consumer to release capacity; otherwise the update is shed and its admission reservation released.
    /// </summary>
    public ValueTask EnqueueAsync(string topic, byte[] payload, bool internalTrigger, string clientId, OverloadPolicy policy)
        => EnqueueAsync(topic, payload, internalTrigger, clientId, policy, [new RouteAdmission(policy.RouteName, policy.Capacity)], 0, false);

    public ValueTask EnqueueAsync(
        string topic,
        byte[] payload,
        bool internalTrigger,
        string clientId,
        OverloadPolicy policy,
        RouteAdmission[] admissions,
        int qos = 0,
        bool retain = false)
    {
        // A null or empty plan falls back to a single reservation on the policy's own budget.
        if (admissions is null || admissions.Length == 0)
            admissions = [new RouteAdmission(policy.RouteName, policy.Capacity)];
        // Budgets are claimed before touching the channel. The budget and the channel bound are
        // separate limits, and either can shed.
        if (!TryReserveAll(admissions, out var reserved))
        {
            // A budget is full: roll back the claims made so far and shed.
            ReleaseAll(admissions, reserved);
            Shed(policy, RouteChannelSaturationReason.RouteBudgetExceeded);
            return ValueTask.CompletedTask;
        }

        var item = new RouteTopicUpdate(topic, payload, internalTrigger, clientId, policy.RouteName, admissions, qos, retain);
        // This is the fast path and avoids the async state machine when the channel has room.
        if (_channel.Writer.TryWrite(item))
        {
            Interlocked.Increment(ref _enqueued);
            return ValueTask.CompletedTask;
        }
        // Budgets are already held here, so every shed path in SlowEnqueueAsync must release them.
        return SlowEnqueueAsync(item, policy);
    }

    /// <summary>Atomically claim one admission slot without exceeding this route occurrence's capacity.</summary>
    private static bool TryReserve(StrongBox<int> slot, int capacity)
    {
        // int.MaxValue means unbounded: the slot is counted but never refused, and the CAS loop is
        // skipped.
        if (capacity == int.MaxValue)
        {
            Interlocked.Increment(ref slot.Value);
            return true;
        }

        var current = Volatile.Read(ref slot.Value);
        // Each failed CAS retries with the value another thread wrote. Example: with capacity 3
        // and current 2, the count moves to 3 and the next caller sees 3 and fails. A capacity of
        // 0 or less always fails.
        while (current < capacity)
        {
            var claimed = Interlocked.CompareExchange(ref slot.Value, current + 1, current);
            if (claimed == current)
                return true;
            current = claimed;
        }
        return false;
    }

    /// <summary>Reserve every configured budget occurrence in order; <paramref name="reserved"/> counts the successful claims.</summary>
    private bool TryReserveAll(RouteAdmission[] admissions, out int reserved)
    {
        reserved = 0;
        // When a claim fails, reserved equals the index of the failing entry, so the rollback
        // releases exactly the claims made. A name repeated in the plan claims one unit per
        // occurrence.
        for (; reserved < admissions.Length; reserved++)
        {
            if (!TryReserve(SlotFor(admissions[reserved].RouteName), admissions[reserved].Capacity))
                return false;
        }
        return true;
    }

    /// <summary>Release the first <paramref name="count"/> admission claims.</summary>
    private void ReleaseAll(RouteAdmission[] admissions, int count)
    {
        for (var i = 0; i < count; i++)
            Interlocked.Decrement(ref SlotFor(admissions[i].RouteName).Value);
    }

    private void ReleaseAll(RouteAdmission[] admissions)
        => ReleaseAll(admissions, admissions?.Length ?? 0);

    private async ValueTask SlowEnqueueAsync(RouteTopicUpdate item, OverloadPolicy policy)
    {
        var waitBudgetMs = policy.WaitBudgetMs;
        var admissions = item.Admissions;
        // This warns on entry, so a wait that later succeeds has still been reported.
        MaybeWarnSaturated(policy.RouteName, RouteChannelSaturationReason.ChannelSaturated);

        // A zero budget sheds at once. A negative budget waits with no timeout (no token source),
        // until space frees or the writer completes.
        if (waitBudgetMs == 0)
        {
            // No wait budget: shed immediately and release the captured body.
            ReleaseAll(admissions);
            item.ClearShedPayload();
            Shed(policy, RouteChannelSaturationReason.ChannelSaturated);
            return;
        }

        Interlocked.Increment(ref _saturatedWaits);
        using var cts = waitBudgetMs < 0 ? null : new CancellationTokenSource(waitBudgetMs);
        try
        {
            await _channel.Writer.WriteAsync(item, cts?.Token ?? default).ConfigureAwait(false);
            // After a successful wait the budgets stay held until the consumer releases them.
            Interlocked.Increment(ref _enqueued);
        }
        catch (OperationCanceledException)
        {
            ReleaseAll(admissions);
            item.ClearShedPayload();
            Shed(policy, RouteChannelSaturationReason.ChannelSaturated);
        }
        catch (ChannelClosedException)
        {
            ReleaseAll(admissions);
            item.ClearShedPayload();
            Shed(policy, RouteChannelSaturationReason.ChannelSaturated);
        }
    }

    private void Shed(OverloadPolicy policy, RouteChannelSaturationReason reason)
    {
        // The shed counter always increments; only the log callback is rate-limited.
        Interlocked.Increment(ref _shed);
        MaybeWarnSaturated(policy.RouteName, reason);
    }

    /// <summary>True when at least <paramref name="intervalMs"/> milliseconds have elapsed since the last saturation warn.</summary>
    public static bool ShouldWarn(long lastTicks, long nowTicks, long intervalMs)
        => nowTicks - lastTicks >= intervalMs;

    /// <summary>Starts the single route consumer. The processor runs with no broker per-message timeout.</summary>
    public void Start(Action<string, byte[], bool, string> process, Action<string, RouteChannelSaturationReason> onSaturated)
    {
        // This adapter discards QoS and retain for processors that do not take them.
        Start((topic, payload, internalTrigger, clientId, _, _) => process(topic, payload, internalTrigger, clientId), onSaturated);
    }

    /// <summary>
    /// Starts the single route consumer. The processor runs with no broker per-message timeout. A second call only
    /// replaces the saturation callback and never spawns a second consumer.
    /// </summary>
    public void Start(RouteTopicProcessor process, Action<string, RouteChannelSaturationReason> onSaturated)
    {
        // The callback is written before the started check, so a repeated Start still replaces it.
        Volatile.Write(ref _onSaturated, onSaturated);

        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return;

        _consumer = Task.Run(async () =>
        {
            // No token is passed, so the loop ends only when the writer completes.
            await foreach (var item in _channel.Reader.ReadAllAsync())
            {
                try
                {
                    // The processor runs inline, so the next item waits until this call returns.
                    process(item.Topic, item.Payload, item.InternalTrigger, item.ClientId, item.Qos, item.Retain);
                }
                catch
                {
                    // A failed rule cascade must not stop the route from consuming upstream.
                }
                finally
                {
                    Interlocked.Increment(ref _processed);
                    // Releasing in finally keeps budgets from leaking when the processor throws.
                    // Without it, a route would stay full and shed forever.
                    ReleaseAll(item.Admissions);
                }
            }
        });
    }

    private void MaybeWarnSaturated(string routeName, RouteChannelSaturationReason reason)
    {
        var onSaturated = Volatile.Read(ref _onSaturated);
        if (onSaturated is null)
            return;

        var now = Environment.TickCount64;
        var index = (int)reason;
        // Example: with last at 10000 ms, a call at 14999 is skipped and one at 15000 warns.
        var last = Interlocked.Read(ref _lastWarnTicks[index]);
        if (!ShouldWarn(last, now, WarnIntervalMs))
            return;

        // When concurrent callers pass the interval check together, only the CAS winner logs.
        if (Interlocked.CompareExchange(ref _lastWarnTicks[index], now, last) != last)
            return;

        try
        {
            // Callback exceptions are swallowed so enqueue and shed paths never fail because of
            // logging.
            onSaturated(routeName, reason);
        }
        catch
        {
            // Diagnostics only.
        }
    }

    /// <summary>Test hook: reads one queued update without waiting.</summary>
    internal bool TryReadForTest(out RouteTopicUpdate item)
        => _channel.Reader.TryRead(out item);

    internal void SetOnSaturatedForTest(Action<string, RouteChannelSaturationReason> onSaturated)
        => Volatile.Write(ref _onSaturated, onSaturated);

    /// <summary>Shared unbounded watch-path admission plan, not allocated per publish.</summary>
    private static readonly RouteAdmission[] DefaultAdmissions = [new RouteAdmission(string.Empty, int.MaxValue)];
}
