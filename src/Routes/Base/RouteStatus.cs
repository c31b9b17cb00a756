using System.Collections.Concurrent;
using System.Text;

namespace TalroTix.Routes.Base;

/// <summary>
/// Thread-safe route health tracker. Replaces the single IsConnected boolean with a rich
/// lifecycle state, error counters, rolling-window error rate, and health derivation.
///
/// Usage: each route interface holds a readonly RouteStatus instance.
/// State transitions and counter updates are atomic — safe to read from any thread.
/// </summary>
public sealed class RouteStatus
{
    // ── Configuration ──────────────────────────────────────────────────────
    private const int DefaultWindowSize = 20;
    /// <summary>
    /// Above 0.30 goes straight to RED; any nonzero rate up to 0.30 only yields YELLOW. With the
    /// default window of 20, 7 failures (0.35) is RED and 6 (0.30) is YELLOW.
    /// </summary>
    private const double YellowThreshold = 0.30;  // error rate above 30% → RED
    /// <summary>
    /// Compared with &gt;=, so the third failure in a row flips health to RED even when the window
    /// rate is still low.
    /// </summary>
    private const int ConsecutiveFailureThreshold = 3;  // 3 consecutive failures → RED

    // ── Core fields ────────────────────────────────────────────────────────
    private int _connectionState;
    /// <summary>
    /// Unlike the window, this count never resets; it only grows for the life of the instance.
    /// </summary>
    private long _totalErrors;
    private int _consecutiveFailures;

    // Message counters (tracked from RecordSuccess / RecordError)
    private long _totalMessagesProcessed;
    private long _totalMessagesSucceeded;
    private long _totalMessagesFailed;

    // Activity timestamps (UTC ticks for Interlocked.Read)
    private long _lastActivityTicks;
    private long _lastSuccessTicks;
    private long _lastErrorTicks;

    // Operational health overlay (config/policy issue, independent of transport state)
    private int _operationalDegraded;
    /// <summary>
    /// This is a plain field with no volatile access, so a reader may briefly see the flag and the
    /// message out of step.
    /// </summary>
    private string _operationalMessage;

    // ── State management ───────────────────────────────────────────────────
    public RouteConnectionState ConnectionState
    {
        // Volatile.Read ensures a cross-thread read observes the current state,
        // not a stale register/cache value after a transition.
        get => (RouteConnectionState)Volatile.Read(ref _connectionState);
        private set => Volatile.Write(ref _connectionState, (int)value);
    }
    public DateTime? ConnectedSinceUtc { get; private set; }

    // ── Counters ───────────────────────────────────────────────────────────
    public long TotalErrors => Interlocked.Read(ref _totalErrors);
    public int ConsecutiveFailures => Volatile.Read(ref _consecutiveFailures);
    public long TotalMessagesProcessed => Interlocked.Read(ref _totalMessagesProcessed);
    public long TotalMessagesSucceeded => Interlocked.Read(ref _totalMessagesSucceeded);
    public long TotalMessagesFailed => Interlocked.Read(ref _totalMessagesFailed);

    // ── Timestamps (returns null if never set) ─────────────────────────────
    public DateTime? LastActivityUtc => TicksToDateTime(Interlocked.Read(ref _lastActivityTicks));
    public DateTime? LastSuccessUtc => TicksToDateTime(Interlocked.Read(ref _lastSuccessTicks));
    public DateTime? LastErrorUtc => TicksToDateTime(Interlocked.Read(ref _lastErrorTicks));

    // ── Derived properties ─────────────────────────────────────────────────
    /// <summary>
    /// Uptime since last successful connection. Zero if never connected or currently disconnected.
    /// </summary>
    public TimeSpan Uptime
    {
        get
        {
            var since = ConnectedSinceUtc;
            // Both checks are needed: RecordConnecting and RecordReconnecting leave
            // ConnectedSinceUtc set, so the timestamp alone would keep counting uptime through a
            // reconnect.
            if (since is null || ConnectionState != RouteConnectionState.Connected)
                return TimeSpan.Zero;
            return DateTime.UtcNow - since.Value;
        }
    }

    /// <summary>
    /// Returns true when the route has an operational issue that degrades health (YELLOW).
    /// </summary>
    public bool HasOperationalIssue => Volatile.Read(ref _operationalDegraded) != 0;
    public string OperationalMessage => _operationalMessage;

    /// <summary>
    /// Computed health per the standard: GREEN/YELLOW/RED.
    /// </summary>
    public RouteHealthStatus Health => ComputeHealth();

    /// <summary>
    /// Error rate from the rolling window (0.0 to 1.0).
    /// Returns 0 if no samples yet.
    /// </summary>
    public double ErrorRate => ComputeErrorRate();

    // ── Private: rolling window ────────────────────────────────────────────
    private readonly ConcurrentQueue<bool> _window = new();
    private int _windowCount;
    private readonly int _windowSize;

    // ── Constructor ────────────────────────────────────────────────────────
    public RouteStatus(int windowSize = DefaultWindowSize)
    {
        // Zero or negative sizes fall back to 20, so the window can never be empty by
        // configuration.
        _windowSize = windowSize > 0 ? windowSize : DefaultWindowSize;
    }

    // ══════════════════════════════════════════════════════════════════════
    // State transitions
    // ══════════════════════════════════════════════════════════════════════

    public void RecordConnected()
    {
        ConnectionState = RouteConnectionState.Connected;
        // Each call restarts uptime, even when the state was already Connected.
        ConnectedSinceUtc = DateTime.UtcNow;
    }

    public void RecordDisconnected()
    {
        ConnectionState = RouteConnectionState.Disconnected;
        ConnectedSinceUtc = null;
    }

    public void RecordConnecting()
    {
        ConnectionState = RouteConnectionState.Connecting;
    }

    public void RecordReconnecting()
    {
        // One reconnect event per transition into Reconnecting (not per retry attempt within it).
        if (ConnectionState != RouteConnectionState.Reconnecting)
            Telemetry.FleetMetrics.FleetMetricsRuntime.RecordRouteReconnect(RouteName);
        ConnectionState = RouteConnectionState.Reconnecting;
    }

    // ══════════════════════════════════════════════════════════════════════
    // Operations (record success/failure)
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Records a successful operation. Resets consecutive failures.
    /// Adds true to the rolling window.
    /// </summary>
    public void RecordSuccess()
    {
        // Any successful traffic clears a stale configuration/operational issue.
        // Otherwise YELLOW would latch forever while the instance continues flowing.
        ClearOperationalIssue();
        Interlocked.Increment(ref _totalMessagesProcessed);
        Interlocked.Increment(ref _totalMessagesSucceeded);
        // A success drops the run of failures back to zero but leaves the window rate untouched,
        // so health can stay RED on the rate alone.
        Volatile.Write(ref _consecutiveFailures, 0);
        var nowTicks = DateTime.UtcNow.Ticks;
        Interlocked.Exchange(ref _lastActivityTicks, nowTicks);
        Interlocked.Exchange(ref _lastSuccessTicks, nowTicks);
        PushWindow(true);
    }

    /// <summary>
    /// Route instance name ("RouteType:RouteName"), used to attribute reconnects and errors
    /// in fleet metrics. Null when the route does not set it.
    /// </summary>
    public string RouteName { get; internal set; }

    /// <summary>
    /// Records a failed operation. Increments error counters, adds false to the rolling window.
    /// </summary>
    public void RecordError(Exception? exception)
    {
        RecordError(exception, null);
    }

    public void RecordError(Exception? exception, IReadOnlyDictionary<string, string>? context)
    {
        RecordErrorCore();
        if (exception != null)
        {
            var redact = SecretRedactor;
            _lastErrorMessage = redact != null ? redact(exception.Message) : exception.Message;
        }
        // Counters are updated first, so a failure in telemetry never loses the local error count.
        Telemetry.FleetMetrics.FleetMetricsRuntime.RecordRouteError(RouteName, null, exception, context);
    }

    public void RecordError() => RecordError(null);

    private string _lastErrorMessage;

    /// <summary>
    /// Message of the last recorded exception, passed through <see cref="SecretRedactor"/>; null
    /// while no exception has been recorded.
    /// </summary>
    public string LastErrorMessage => _lastErrorMessage;

    /// <summary>
    /// Set by a route whose errors may carry a credential (a token in a failed request, for
    /// example): it masks the credential in <see cref="LastErrorMessage"/>.
    /// </summary>
    public Func<string, string>? SecretRedactor { get; set; }

    /// <summary>"1d 02:03:04" from one day on, else "02:03:04".</summary>
    public static string FormatUptime(TimeSpan uptime) =>
        uptime.Days > 0
            ? $"{uptime.Days}d {uptime.Hours:D2}:{uptime.Minutes:D2}:{uptime.Seconds:D2}"
            : $"{(int)uptime.TotalHours:D2}:{uptime.Minutes:D2}:{uptime.Seconds:D2}";

    private void RecordErrorCore()
    {
        Interlocked.Increment(ref _totalMessagesProcessed);
        Interlocked.Increment(ref _totalMessagesFailed);
        Interlocked.Increment(ref _totalErrors);
        Interlocked.Increment(ref _consecutiveFailures);
        var nowTicks = DateTime.UtcNow.Ticks;
        Interlocked.Exchange(ref _lastActivityTicks, nowTicks);
        Interlocked.Exchange(ref _lastErrorTicks, nowTicks);
        PushWindow(false);
    }

    /// <summary>
    /// Marks the route as degraded by an operational condition (e.g. schema mismatch, missing column
    /// in a configured projection). Forces YELLOW health regardless of connection state.
    /// Also promotes ConnectionState to Connected if currently Disconnected.
    /// </summary>
    public void RecordOperationalIssue(string message = null)
    {
        Volatile.Write(ref _operationalDegraded, 1);
        // A blank message keeps any earlier message rather than erasing it.
        if (!string.IsNullOrWhiteSpace(message)) _operationalMessage = message;
        // Promoting Disconnected to Connected lets ComputeHealth reach the YELLOW branch instead
        // of returning RED; Connecting and Reconnecting stay as they are.
        if (ConnectionState == RouteConnectionState.Disconnected)
            ConnectionState = RouteConnectionState.Connected;
        var nowTicks = DateTime.UtcNow.Ticks;
        // Only activity is stamped; the window and the message counters do not change.
        Interlocked.Exchange(ref _lastActivityTicks, nowTicks);
    }

    /// <summary>
    /// Clears the operational issue flag.
    /// </summary>
    public void ClearOperationalIssue()
    {
        Volatile.Write(ref _operationalDegraded, 0);
        _operationalMessage = null;
    }

    // ══════════════════════════════════════════════════════════════════════
    // Serialization
    // ══════════════════════════════════════════════════════════════════════

    public string ToJsonPayload(string routeName, string routeType = null)
    {
        // Build JSON for dashboard display
        var sb = new StringBuilder(512);
        sb.Append('{');
        // Values are JSON-escaped, so a quote or backslash in a name or message stays valid JSON.
        AppendJsonString(sb, "name", routeName, first: true);
        if (routeType != null) AppendJsonString(sb, "type", routeType);
        AppendJsonString(sb, "connection", ConnectionState.ToString());
        AppendJsonString(sb, "health", Health.ToString());

        // Errors group
        sb.Append(",\"errors\":{");
        AppendJsonLong(sb, "total", TotalErrors, first: true);
        AppendJsonInt(sb, "consecutive", ConsecutiveFailures);
        // Rounding uses the invariant culture so the decimal separator is always '.', e.g. 0.35.
        sb.Append(",\"rate\":").Append(Math.Round(ErrorRate, 4).ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append('}');

        // Messages group
        sb.Append(",\"messages\":{");
        AppendJsonLong(sb, "total", TotalMessagesProcessed, first: true);
        AppendJsonLong(sb, "succeeded", TotalMessagesSucceeded);
        AppendJsonLong(sb, "failed", TotalMessagesFailed);
        sb.Append('}');

        // Timestamps
        AppendJsonNullableDateTime(sb, "lastActivity", LastActivityUtc);
        AppendJsonNullableDateTime(sb, "lastSuccess", LastSuccessUtc);
        AppendJsonNullableDateTime(sb, "lastError", LastErrorUtc);

        // Derived
        var uptime = Uptime;
        AppendJsonString(sb, "uptime", FormatUptime(uptime));
        AppendJsonNullableDateTime(sb, "connectedSince", ConnectedSinceUtc);
        AppendJsonString(sb, "timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

        // Operational issue (only present when set)
        if (HasOperationalIssue && !string.IsNullOrWhiteSpace(_operationalMessage))
            AppendJsonString(sb, "warning", _operationalMessage);

        sb.Append('}');
        return sb.ToString();
    }

    // ══════════════════════════════════════════════════════════════════════
    // Private: health determination
    // ══════════════════════════════════════════════════════════════════════

    private RouteHealthStatus ComputeHealth()
    {
        // Disconnected = RED
        var state = ConnectionState;
        // The checks run in a fixed order, so a disconnected route is RED even when an operational
        // issue is set.
        if (state == RouteConnectionState.Disconnected) return RouteHealthStatus.Red;

        // Operational issue = YELLOW even if connected
        if (Volatile.Read(ref _operationalDegraded) != 0) return RouteHealthStatus.Yellow;

        // Consecutive failures >= threshold = RED
        if (Volatile.Read(ref _consecutiveFailures) >= ConsecutiveFailureThreshold)
            return RouteHealthStatus.Red;

        // Rolling window error rate
        var rate = ComputeErrorRate();
        if (rate > YellowThreshold) return RouteHealthStatus.Red;

        // Reconnecting/Connecting = YELLOW
        if (state == RouteConnectionState.Reconnecting || state == RouteConnectionState.Connecting)
            return RouteHealthStatus.Yellow;

        // Any single error with no other issues
        if (rate > 0) return RouteHealthStatus.Yellow;

        return RouteHealthStatus.Green;
    }

    private double ComputeErrorRate()
    {
        // The count and the queue are read at different moments, so a concurrent push can leave
        // the ratio briefly off, e.g. 21 entries over a count of 20.
        var localWindowCount = Volatile.Read(ref _windowCount);
        if (localWindowCount == 0) return 0;
        var failures = 0;
        foreach (var s in _window)
        {
            // false marks a failure in the window.
            if (!s) failures++;
        }
        return (double)failures / localWindowCount;
    }

    private void PushWindow(bool success)
    {
        _window.Enqueue(success);
        var count = Interlocked.Increment(ref _windowCount);
        // Trimming stops as soon as the queue is empty, so a racing thread cannot drive the count
        // below the queue length.
        while (count > _windowSize && _window.TryDequeue(out _))
        {
            count = Interlocked.Decrement(ref _windowCount);
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // Private: JSON helpers
    // ══════════════════════════════════════════════════════════════════════

    private static DateTime? TicksToDateTime(long ticks)
    {
        // Zero stands for "never recorded" rather than 0001-01-01.
        if (ticks == 0) return null;
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    private static void AppendJsonString(StringBuilder sb, string key, string value, bool first = false)
    {
        if (!first) sb.Append(',');
        sb.Append('"').Append(key).Append("\":\"")
            .Append(System.Text.Json.JsonEncodedText.Encode(value ?? string.Empty).ToString()).Append('"');
    }

    private static void AppendJsonLong(StringBuilder sb, string key, long value, bool first = false)
    {
        if (!first) sb.Append(',');
        sb.Append('"').Append(key).Append("\":").Append(value);
    }

    private static void AppendJsonInt(StringBuilder sb, string key, int value, bool first = false)
    {
        if (!first) sb.Append(',');
        sb.Append('"').Append(key).Append("\":").Append(value);
    }

    private static void AppendJsonNullableDateTime(StringBuilder sb, string key, DateTime? value)
    {
        // This helper always writes a leading comma, so it must never be the first key in an
        // object.
        sb.Append(",\"").Append(key).Append("\":");
        if (value is not null)
            sb.Append('"').Append(value.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")).Append('"');
        else
            sb.Append("null");
    }
}
